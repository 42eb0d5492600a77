/*
 * Plays a sound file through DirectSound. The constructor creates a device bound to a hidden
 * control, Load reads a file into a secondary buffer, and Play, PlayAt and Stop act on that
 * buffer, so Load must come before them.
 */
using Microsoft.DirectX.DirectSound;
using System;
using System.IO;
using System.Windows.Forms;
using static Microsoft.DirectX.DirectSound.BufferPlayFlags;

namespace WelreTra.Lib.Media.Audition.AudioPlayers
{/// <summary>
/// <para><see href="https://wiki.jikexueyuan.com/project/directx-9/sound.html"/></para>
/// <para><see href="https://docs.microsoft.com/en-us/previous-versions/ms229978(v=vs.90)"/></para>
/// </summary>
    public class AudioPlayer_DirectSound
    {
        Control selfControl;
        Device audioDevice;
        SecondaryBuffer audioBuffer;
        String path;

        public void Load(String path)
        {
            if (!new FileInfo(path).Exists)
            {
                throw new System.IO.IOException("File not found.");
            }
            BufferDescription bufferDescription = new BufferDescription();
            // Global focus keeps the buffer audible when the application's window is not focused.
            bufferDescription.GlobalFocus = true;
            bufferDescription.ControlVolume = true;
            // The buffer of a file loaded before is released first.
            audioBuffer?.Dispose();
            audioBuffer = new SecondaryBuffer(path, bufferDescription, audioDevice);
            this.path = path;
        }
        public void Play() {
            this.audioBuffer.Play(0, BufferPlayFlags.Default);
        }
        /// <summary>
        /// The position is a byte offset into the buffer, and playback from it is not looped.
        /// </summary>
        public void PlayAt(int position) {
            this.audioBuffer.SetCurrentPosition(position);
           
            this.audioBuffer.Play(0, BufferPlayFlags.Default);
        }
        public void Stop()
        {
            this.audioBuffer.Stop();
        }

        public AudioPlayer_DirectSound()
        {
            this.Init();
        }
        private void Init() {
            // The control only supplies the window handle that SetCooperativeLevel needs; it is
            // never added to a form.
            selfControl = new Control();
            audioDevice = new Device();
            audioDevice.SetCooperativeLevel(selfControl, CooperativeLevel.Normal);
        }
    }
}
