// Stand-in for NAudio.Wave.WaveOutEvent from NAudio.WinMM, which plays through winmm.dll, a Windows
// sound device. It reads the provider at the pace of its WaveFormat and discards the sound.
using System;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOutEvent : IWavePlayer
    {
        private IWaveProvider provider;
        private volatile PlaybackState playbackState = PlaybackState.Stopped;

        public int DeviceNumber { get; set; }
        public float Volume { get; set; } = 1f;
        public PlaybackState PlaybackState => playbackState;
        public WaveFormat OutputWaveFormat => provider?.WaveFormat;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            if (playbackState == PlaybackState.Playing)
            {
                return;
            }
            playbackState = PlaybackState.Playing;
            new Thread(PlaybackThread) { IsBackground = true }.Start();
        }

        public void Pause()
        {
            if (playbackState == PlaybackState.Playing)
            {
                playbackState = PlaybackState.Paused;
            }
        }

        public void Stop()
        {
            playbackState = PlaybackState.Stopped;
        }

        private void PlaybackThread()
        {
            // Tenths of a second, read and then waited out as a device would take them.
            var buffer = new byte[Math.Max(provider.WaveFormat.AverageBytesPerSecond / 10, provider.WaveFormat.BlockAlign)];
            while (playbackState == PlaybackState.Playing)
            {
                int read = provider.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    playbackState = PlaybackState.Stopped;
                    break;
                }
                Thread.Sleep(read * 1000 / provider.WaveFormat.AverageBytesPerSecond);
            }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
