/*
 * Plays a video file through a DirectShow filter graph drawn inside a WinForms panel. The expected
 * order is SetDock and Load, which only record the panel and the path, then InitializePlayer,
 * which builds the graph, attaches its video window to the panel and starts a background thread
 * that reads graph events. Play, Stop, Position, sizing and the video dimensions all need that
 * graph. DeinitializePlayer tears the graph down and ends the thread, Unload also forgets the
 * path, and Dispose unloads. When the graph fails to render a file with one particular error, the
 * file is converted into a new file next to it and rendered again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;

namespace WelreTra.Lib.Media.Vision.VideoPlayers
{
    public class VideoPlayer_DirectShow : IVideoPlayer, IDisposable
    {
        /// <summary>
        /// This is the panel the video window is parented to, and also the control a stage places
        /// and sizes.
        /// </summary>
        private Panel dock;
        private String path;
        public DockType DockType
        {
            get
            {
                // Always a panel, matching the check in SetDock.
                return DockType.Panel;
            }
        }
        public void SetDock(Object dock)
        {
            if (!(dock is Panel))
            {
                throw new ArgumentException("It must be a subclass of Panel or Panel.", "dock");
            }
            this.dock = dock as Panel;
        }

        public Control PlayerControl
        {
            get
            {
                return dock;
            }
        }

        public void SetSize(Size size)
        {
            if (videoWindow == null)
            {
                throw new InvalidOperationException("Player is null, please call InitializePlayer() first.");
            }
            // The video window is a child of the panel at its origin, so it is stretched over the
            // whole panel; SetLocation therefore only needs to move the panel.
            dock.Size = size;
            DsError.ThrowExceptionForHR(videoWindow.SetWindowPosition(0, 0, size.Width, size.Height));
        }

        public void SetLocation(Point point)
        {
            if (videoWindow == null)
            {
                throw new InvalidOperationException("Player is null, please call InitializePlayer() first.");
            }
            dock.Location = point;
        }

        public String Path
        {
            get
            {
                return path;
            }
        }

        public void Load(String path)
        {
            // Loading while a file is loaded unloads it first, tearing down any graph built for
            // it.
            if (this.path != null)
            {
                Unload();
            }
            FileInfo fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                throw new IOException("The file in path \"" + path + "\" doesn't exist.");
            }
            this.path = path;
        }
        public void InitializePlayer()
        {
            if (path == null)
            {
                throw new InvalidOperationException("Video file is null, please call Load() first.");
            }
            if (dock == null)
            {
                throw new InvalidOperationException("Dock is null, please set Dock first.");
            }
            _Load();
        }
        public void DeinitializePlayer()
        {
            if (videoWindow == null)
            {
                throw new InvalidOperationException("Has been uninitialized player.");
            }
            closeVideo();
        }
        public void Unload()
        {
            if (path == null)
            {
                throw new InvalidOperationException("Has been unloaded.");
            }
            if (videoWindow != null)
            {
                // Deinitializing only when a graph exists keeps Unload usable on a player that was
                // loaded but never initialised.
                DeinitializePlayer();
            }
            path = null;
        }
        public void Play()
        {
            DirectShowLib.DsError.ThrowExceptionForHR(mediaControl.Run());
            m_State = GraphState.Running;
        }
        public void PlayAt(Double position)
        {
            // The position is in seconds, as IMediaPosition measures it.
            this.Position = position;
            this.Play();
        }

        public void Stop()
        {
            DirectShowLib.DsError.ThrowExceptionForHR(this.mediaControl.Stop());
            m_State = GraphState.Stopped;
        }

        public Double Position
        {
            get
            {
                Double cp;
                DsError.ThrowExceptionForHR(mediaPosition.get_CurrentPosition(out cp));
                return cp;
            }
            set
            {
                DsError.ThrowExceptionForHR(mediaPosition.put_CurrentPosition(value));
            }
        }

        /// <summary>
        /// Raised on the event thread, inside its lock, after playback reaches the end and the
        /// graph has been stopped.
        /// </summary>
        public event EventHandler Stopped;


        public int VideoWidth
        {
            get
            {
                int cx;
                DsError.ThrowExceptionForHR(basicVideo.get_VideoWidth(out cx));
                return cx;
            }
        }

        public int VideoHeight
        {
            get
            {
                int cy;
                DsError.ThrowExceptionForHR(basicVideo.get_VideoHeight(out cy));
                return cy;
            }
        }








        #region Definitions

        /// <summary>
        /// The message id the graph posts to the panel when events are queued.
        /// </summary>
        const int WMGraphNotify = 0x0400 + 13;
        /// <summary>
        /// GetEvent returns this when no event arrives within the timeout, which is zero here.
        /// </summary>
        const int E_Abort = unchecked((int)0x80004004);

        IGraphBuilder graphBuilder = null;
        IMediaControl mediaControl = null;
        IMediaEventEx mediaEventEx = null;
        IVideoWindow videoWindow = null;
        IBasicAudio basicAudio = null;
        IBasicVideo basicVideo = null;
        IMediaSeeking mediaSeeking = null;
        IMediaPosition mediaPosition = null;
        IVideoFrameStep frameStep = null;
        Thread eventThread;
        ManualResetEvent m_mre;
        /// <summary>
        /// Volatile because both the caller's thread and the event thread read and write it;
        /// Exiting tells the event thread to end.
        /// </summary>
        volatile GraphState m_State = GraphState.Stopped;
        enum GraphState
        {
            Stopped,
            Paused,
            Running,
            Exiting,
        }

        #endregion


        /// <summary>
        /// Converts the loaded file with the converter executable in the current directory into a
        /// sibling file, for example clip.avi to clip.ml2h.vp_ds.wmv, and then loads that file
        /// instead. An existing non-empty converted file is reused without converting. An empty
        /// placeholder is created before the converter runs, and if the converter exits with an
        /// error the file is truncated. An empty result is deleted and reported as a failure.
        /// </summary>
        void TryFormat()
        {
            string convertedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this.path),
                    System.IO.Path.GetFileNameWithoutExtension(this.path) + ".ml2h.vp_ds.wmv");
            if (!new FileInfo(convertedPath).Exists)
            {
                new FileStream(convertedPath, FileMode.Create, FileAccess.Write).Close();
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = Environment.CurrentDirectory + "/ffmpeg.exe";
                process.StartInfo.Arguments = string.Format("-y -v quiet -i \"{0}\" \"{1}\"",
                    this.path.Replace('\\', '/'),
                    convertedPath.Replace('\\', '/'));
                process.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Blocks the caller until the conversion ends.
                process.WaitForExit();
                // A failed conversion may leave a partial file. It is emptied, so the check below
                // deletes it and a later attempt converts again.
                if (process.ExitCode != 0)
                    new FileStream(convertedPath, FileMode.Create, FileAccess.Write).Close();
                process.Dispose();
            }
            if (new FileInfo(convertedPath).Length == 0)
            {
                File.Delete(convertedPath);
                throw new Exception("TryFormat() Failed.");
            }
            // Load sees a path already set and unloads, but no video window exists yet, so only
            // the path is replaced; _Load then renders the converted file on the same graph.
            this.Load(convertedPath);
        }

        /// <summary>
        /// Builds the graph for the path and takes its control, event, seeking, position, window,
        /// video and audio interfaces, all from the one graph object.
        /// </summary>
        void _Load()
        {
            int hr = 0;
            graphBuilder = (IGraphBuilder)new FilterGraph();
            hr = this.graphBuilder.RenderFile(path, null);
            // Only this one HRESULT triggers conversion. Every other failure is thrown as it is,
            // and a second failure after conversion is thrown too.
            if (hr == -2147220891)
            {
                TryFormat();
                hr = graphBuilder.RenderFile(path, null);
                DsError.ThrowExceptionForHR(hr);
            }
            else
            {
                DsError.ThrowExceptionForHR(hr);
            }
            mediaControl = (IMediaControl)graphBuilder;
            mediaEventEx = (IMediaEventEx)graphBuilder;
            mediaSeeking = (IMediaSeeking)graphBuilder;
            mediaPosition = (IMediaPosition)graphBuilder;
            videoWindow = graphBuilder as IVideoWindow;
            basicVideo = graphBuilder as IBasicVideo;
            basicAudio = graphBuilder as IBasicAudio;
            // Graph events are posted to the panel's window as WMGraphNotify messages.
            hr = mediaEventEx.SetNotifyWindow(dock.Handle, WMGraphNotify, IntPtr.Zero);
            DsError.ThrowExceptionForHR(hr);
            // Making the panel the owner, with a child style, puts the video inside the panel and
            // clips it to the panel.
            hr = videoWindow.put_Owner(dock.Handle);
            DsError.ThrowExceptionForHR(hr);
            hr = videoWindow.put_WindowStyle(
                    WindowStyle.Child |
                    WindowStyle.ClipChildren |
                    WindowStyle.ClipSiblings
            );
            DsError.ThrowExceptionForHR(hr);

            IntPtr evtHandle;
            hr = mediaEventEx.GetEventHandle(out evtHandle);
            DsError.ThrowExceptionForHR(hr);

            // The wait handle wraps the graph's event handle, so EventWait wakes whenever the
            // graph queues events. The graph owns that handle; the event's own is closed here.
            m_mre = new ManualResetEvent(false);
            m_mre.SafeWaitHandle.Close();
            m_mre.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(evtHandle, false);
            // A teardown left the state at Exiting; the next one must signal this thread too.
            m_State = GraphState.Stopped;
            // A background thread does not keep the process alive.
            eventThread = new Thread(new ThreadStart(EventWait));
            eventThread.IsBackground = true;
            eventThread.Start();
        }

        void closeVideo()
        {
            if (this.mediaControl != null)
            {
                // The result of Stop is not checked, so teardown goes on even if the graph does
                // not stop.
                this.mediaControl.Stop();
            }
            this.CloseInterfaces();
        }

        /// <summary>
        /// Marks the state Exiting and signals the wait handle so the event thread wakes and ends.
        /// It then detaches the video window from the panel, stops event notification and releases
        /// the graph. It takes the same lock as the event thread, so it waits for any event batch
        /// in progress; on the event thread itself, as from a Stopped handler, the lock is
        /// re-entered. Exceptions are caught and discarded.
        /// </summary>
        private void CloseInterfaces()
        {
            try
            {
                lock (this)
                {
                    if (m_State != GraphState.Exiting)
                    {
                        m_State = GraphState.Exiting;
                        if (m_mre != null)
                        {
                            m_mre.Set();
                        }
                    }
                    DsError.ThrowExceptionForHR(videoWindow.put_Visible(OABool.False));
                    DsError.ThrowExceptionForHR(videoWindow.put_Owner(IntPtr.Zero));

                    if (mediaEventEx != null)
                        DsError.ThrowExceptionForHR(mediaEventEx.SetNotifyWindow(IntPtr.Zero, 0, IntPtr.Zero));

                    if (mediaEventEx != null)
                        mediaEventEx = null;
                    if (mediaSeeking != null)
                        mediaSeeking = null;
                    if (mediaPosition != null)
                        mediaPosition = null;
                    if (mediaControl != null)
                        mediaControl = null;
                    if (basicAudio != null)
                        basicAudio = null;
                    if (basicVideo != null)
                        basicVideo = null;
                    if (videoWindow != null)
                        videoWindow = null;
                    if (frameStep != null)
                        frameStep = null;

                    // The interface fields are all casts of the one graph object, so its wrapper
                    // is released once and the other fields are only cleared.
                    if (graphBuilder != null)
                        Marshal.ReleaseComObject(graphBuilder);
                    graphBuilder = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loops on the graph's event handle. Each wake drains the queued events with a zero
        /// timeout, stopping playback and raising Stopped on Complete, and freeing each event's
        /// parameters. E_Abort means the queue is empty, so waiting resumes, and any other failure
        /// code is thrown on this thread. The loop ends when it finds the state Exiting.
        /// </summary>
        private void EventWait()
        {
            while (true)
            {
                m_mre.WaitOne(Timeout.Infinite, true);
                lock (this)
                {
                    if (m_State != GraphState.Exiting)
                    {
                        int hr = 0;
                        IntPtr p1, p2;
                        EventCode code;

                        hr = mediaEventEx.GetEvent(out code, out p1, out p2, 0);
                        while (hr >= 0)
                        {
                            if (code == EventCode.Complete) // To EndOfStream
                            {
                                Stop();
                                if (Stopped != null)
                                {
                                    Stopped(this, EventArgs.Empty);
                                }
                                // A handler that unloaded the player has released the graph, so
                                // there are no more events to read.
                                if (m_State == GraphState.Exiting)
                                {
                                    return;
                                }
                            }
                            // Each event read must have its parameters freed before the next one
                            // is read.
                            hr = mediaEventEx.FreeEventParams(code, p1, p2);
                            DsError.ThrowExceptionForHR(hr);
                            hr = mediaEventEx.GetEvent(out code, out p1, out p2, 0);
                        }

                        if (hr == E_Abort)
                        {
                            continue;
                        }
                        DsError.ThrowExceptionForHR(hr);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        #region IDisposable

        bool disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The flag is set before Unload, so a repeated call does nothing even if Unload
                // throws.
                disposed = true;
                // Both Dispose and the finalizer unload a loaded file.
                if (this.path != null)
                {
                    this.Unload();
                }
            }
        }

        ~VideoPlayer_DirectShow()
        {
            Dispose(false);
        }

        #endregion
    }
}
