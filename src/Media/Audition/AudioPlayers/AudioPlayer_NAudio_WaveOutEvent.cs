/*
 * Plays a WAV file through NAudio. Load copies the whole file into memory, wraps it in a wave
 * reader and a sample channel, and initialises an output device with them; the play, pause, stop
 * and seek calls then act on those objects. Loading again unloads first, and Unload or Dispose
 * releases the device, reader and memory stream together.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;

namespace WelreTra.Lib.Media.Audition.AudioPlayers
{
    public class AudioPlayer_NAudio_WaveOutEvent : IDisposable
    {
        public AudioPlayer_NAudio_WaveOutEvent()
        {

        }
        WaveOutEvent waveOutEvent;
        WaveFileReader waveFileReader;
        MemoryStream bufferStream;
        Boolean isLoaded = false;
        public void Load(string path)
        {
            if (isLoaded)
            {
                Unload();
            }
            FileStream fs=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 4, FileOptions.SequentialScan);
            // Copying the file into memory closes it right away, so it stays unlocked during
            // playback.
            byte[] bs = new byte[fs.Length];
            fs.Read(bs, 0, bs.Length);
            fs.Close();
            bufferStream = new MemoryStream(bs);
            waveFileReader = new WaveFileReader(bufferStream);
            waveOutEvent = new WaveOutEvent();
            waveOutEvent.DeviceNumber = -1;
            // The sample channel converts the reader's output to float samples with a volume, and
            // 1 leaves the level unchanged.
            SampleChannel sampleChannel = new SampleChannel(waveFileReader);
            sampleChannel.Volume = 1f;
            waveOutEvent.Init(sampleChannel);
            isLoaded = true;
        }

        public void Unload()
        {
            waveOutEvent.Dispose();
            waveFileReader.Dispose();
            bufferStream.Dispose();
            waveOutEvent = null;
            waveFileReader = null;
            bufferStream = null;
            isLoaded = false;
        }
        /// <summary>
        /// Seeking the reader moves where the output device next reads from; the origin defaults to
        /// the start.
        /// </summary>
        public void PlayAt(Int64 offset, SeekOrigin origin = SeekOrigin.Begin)
        {
            waveFileReader.Seek(offset, origin);
            this.Play();
        }
        public void Play()
        {
            waveOutEvent.Play();
        }
        public void Pause()
        {
            waveOutEvent.Pause();
        }
        public void Stop()
        {
            waveOutEvent.Stop();
        }
        #region IDisposable
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The null checks cover Dispose after Unload, which clears these fields.
                    waveOutEvent?.Dispose();
                    waveFileReader?.Dispose();
                    bufferStream?.Dispose();
                }
                disposed = true;
            }
        }

        ~AudioPlayer_NAudio_WaveOutEvent()
        {
            Dispose(false);
        }
        #endregion
    }

}
