// Stand-in for Managed DirectX's Microsoft.DirectX.DirectSound, which drives a Windows sound device.
// A secondary buffer reads the WAV file's sample data and keeps a play cursor over it; no sound is made.
using System;
using System.Windows.Forms;
using NAudio.Wave;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel
    {
        Normal = 1
    }

    public enum BufferPlayFlags
    {
        Default = 0
    }

    public class Device
    {
        public void SetCooperativeLevel(Control owner, CooperativeLevel level)
        {
        }
    }

    public class BufferDescription
    {
        public bool GlobalFocus { get; set; }
        public bool ControlVolume { get; set; }
    }

    public class SecondaryBuffer : IDisposable
    {
        private readonly byte[] data;
        private int position;

        public SecondaryBuffer(string fileName, BufferDescription description, Device device)
        {
            using (var reader = new WaveFileReader(fileName))
            {
                data = new byte[reader.Length];
                reader.Read(data, 0, data.Length);
            }
        }

        public void SetCurrentPosition(int newPosition)
        {
            if (newPosition < 0 || newPosition > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(newPosition));
            }
            position = newPosition;
        }

        // No device here: playing and stopping leave the cursor where it is.
        public void Play(int priority, BufferPlayFlags flags)
        {
        }

        public void Stop()
        {
        }

        // The data is managed memory only; there is no device buffer to release.
        public void Dispose()
        {
        }
    }
}
