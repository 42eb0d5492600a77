/*
 * Declares a disposable video player contract. Beyond load, playback, position and a Stopped
 * event, it exposes a WinForms Control, size and location setters, and the video's pixel
 * dimensions. A DockType value together with SetDock, which takes any object, describes what the
 * player is attached to.
 */
using System;

using System.Drawing;

using System.Windows.Forms;


namespace WelreTra.Lib.Media.Vision.VideoPlayers
{
    /// <summary>
    /// Control, Panel, Form and WPFHost all set bit 0 and add bit 1, 2 or 3 respectively (3 = 1|2).
    /// Object uses bit 7 alone, and Unnecessary is zero.
    /// </summary>
    public enum DockType
    {
        Unnecessary =  0,
        Control = 1,
        Panel = 3,
        Form = 5,
        WPFHost = 9,
        Object = 128
    }

    public interface IVideoPlayer : IDisposable
    {
        DockType DockType { get; }
        void SetDock(object dock);
        Control PlayerControl { get; }

        void SetSize(Size size);
        void SetLocation(Point point);

        string Path { get; }
        void Load(string path);
        void InitializePlayer();
        void DeinitializePlayer();
        void Unload();

        void Play();
        void PlayAt(double position);
        void Stop();

        double Position { get; set; }

        event EventHandler Stopped;

        int VideoWidth { get; }
        int VideoHeight { get; }
    }
}
