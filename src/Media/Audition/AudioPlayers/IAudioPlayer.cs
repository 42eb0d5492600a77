/*
 * Declares a disposable audio player contract: load and unload, player setup and teardown, play,
 * stop, a settable position and a Stopped event.
 */
using System;

namespace WelreTra.Lib.Media.Audition.AudioPlayers
{
    public interface IAudioPlayer : IDisposable
    {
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
    }
}
