// Stand-in for DirectShowLib, the managed wrapper of DirectShow, Windows' media renderer. The filter
// graph reads the frame size and duration from an AVI or WMV/ASF header, keeps a play position in
// seconds and queues EventCode.Complete when the rest of the duration has passed; nothing is drawn.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DirectShowLib
{
    public enum OABool
    {
        False = 0
    }

    [Flags]
    public enum WindowStyle
    {
        ClipSiblings = 0x04000000,
        ClipChildren = 0x02000000,
        Child = 0x40000000
    }

    public enum EventCode
    {
        Complete = 0x01
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    public interface IGraphBuilder
    {
        int RenderFile(string file, string playList);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IMediaEventEx
    {
        int GetEventHandle(out IntPtr hEvent);
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
        int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
    }

    public interface IMediaSeeking
    {
    }

    public interface IMediaPosition
    {
        int get_CurrentPosition(out double pllTime);
        int put_CurrentPosition(double llTime);
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr owner);
        int put_WindowStyle(WindowStyle windowStyle);
        int put_Visible(OABool visible);
        int SetWindowPosition(int left, int top, int width, int height);
    }

    public interface IBasicVideo
    {
        int get_VideoWidth(out int pVideoWidth);
        int get_VideoHeight(out int pVideoHeight);
    }

    public interface IBasicAudio
    {
    }

    public interface IVideoFrameStep
    {
    }

    public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx, IMediaSeeking, IMediaPosition, IVideoWindow, IBasicVideo
    {
        const int S_OK = 0;
        const int E_Abort = unchecked((int)0x80004004);
        const int VFW_E_UNSUPPORTED_STREAM = unchecked((int)0x80040265);
        static readonly Guid AsfHeader = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        static readonly Guid AsfFileProperties = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");
        static readonly Guid AsfStreamProperties = new Guid("B7DC0791-A9B7-11CF-8EE6-00C00C205365");
        static readonly Guid AsfVideoMedia = new Guid("BC19EFC0-5B4D-11CF-A8FD-00805F5C442B");

        readonly ManualResetEvent eventSignal = new ManualResetEvent(false);
        readonly System.Collections.Generic.Queue<EventCode> events = new System.Collections.Generic.Queue<EventCode>();
        readonly object sync = new object();
        int width, height;
        double duration, position;
        DateTime runSince;
        Timer completion;

        public int RenderFile(string file, string playList)
        {
            byte[] head = new byte[65536];
            int length;
            using (var stream = File.OpenRead(file))
            {
                length = stream.Read(head, 0, head.Length);
            }
            // Only an AVI or ASF header within the first 64 KiB is recognised, and no filters are
            // built; DirectShow's RenderFile builds a graph for any format it has filters for.
            return ReadAvi(head, length) || ReadAsf(head, length) ? S_OK : VFW_E_UNSUPPORTED_STREAM;
        }

        /// <summary>
        /// RIFF "AVI ", whose first list "hdrl" starts with the main header "avih".
        /// </summary>
        bool ReadAvi(byte[] head, int length)
        {
            string Tag(int offset) => Encoding.ASCII.GetString(head, offset, 4);
            if (length < 72 || Tag(0) != "RIFF" || Tag(8) != "AVI " || Tag(12) != "LIST" || Tag(20) != "hdrl" || Tag(24) != "avih")
            {
                return false;
            }
            int microSecPerFrame = BitConverter.ToInt32(head, 32);
            int totalFrames = BitConverter.ToInt32(head, 48);
            width = BitConverter.ToInt32(head, 64);
            height = BitConverter.ToInt32(head, 68);
            duration = (double)microSecPerFrame * totalFrames / 1e6;
            return true;
        }

        /// <summary>
        /// The ASF header object holds the file properties (play duration less preroll) and a
        /// stream properties object for each stream (the video one gives the frame size).
        /// </summary>
        bool ReadAsf(byte[] head, int length)
        {
            Guid GuidAt(int offset) => new Guid(head.Skip(offset).Take(16).ToArray());
            if (length < 30 || GuidAt(0) != AsfHeader)
            {
                return false;
            }
            bool haveDuration = false, haveSize = false;
            for (int offset = 30; offset + 24 <= length;)
            {
                Guid id = GuidAt(offset);
                long size = BitConverter.ToInt64(head, offset + 16);
                if (id == AsfFileProperties && offset + 88 <= length)
                {
                    duration = BitConverter.ToInt64(head, offset + 64) / 1e7 - BitConverter.ToInt64(head, offset + 80) / 1e3;
                    haveDuration = true;
                }
                else if (id == AsfStreamProperties && offset + 86 <= length && GuidAt(offset + 24) == AsfVideoMedia)
                {
                    width = BitConverter.ToInt32(head, offset + 78);
                    height = BitConverter.ToInt32(head, offset + 82);
                    haveSize = true;
                }
                if (size < 24)
                {
                    break;
                }
                offset += (int)Math.Min(size, int.MaxValue - offset);
            }
            return haveDuration && haveSize;
        }

        public int Run()
        {
            lock (sync)
            {
                if (completion != null)
                {
                    return S_OK;
                }
                runSince = DateTime.UtcNow;
                Timer timer = null;
                // The callback waits for this lock, so it sees completion set to its own timer
                // unless Stop cancelled it first.
                timer = new Timer(_ =>
                {
                    lock (sync)
                    {
                        if (completion != timer)
                        {
                            return;
                        }
                        completion = null;
                        position = duration;
                        events.Enqueue(EventCode.Complete);
                        eventSignal.Set();
                    }
                }, null, TimeSpan.FromSeconds(Math.Max(0, duration - position)), Timeout.InfiniteTimeSpan);
                completion = timer;
            }
            return S_OK;
        }

        public int Stop()
        {
            lock (sync)
            {
                position = CurrentPosition;
                completion?.Dispose();
                completion = null;
            }
            return S_OK;
        }

        /// <summary>
        /// While running, the position moves on with the time since Run, up to the duration.
        /// </summary>
        double CurrentPosition => completion == null ? position : Math.Min(duration, position + (DateTime.UtcNow - runSince).TotalSeconds);

        public int get_CurrentPosition(out double pllTime)
        {
            lock (sync)
            {
                pllTime = CurrentPosition;
            }
            return S_OK;
        }

        public int put_CurrentPosition(double llTime)
        {
            lock (sync)
            {
                bool running = completion != null;
                Stop();
                position = Math.Max(0, Math.Min(duration, llTime));
                return running ? Run() : S_OK;
            }
        }

        public int GetEventHandle(out IntPtr hEvent)
        {
            hEvent = eventSignal.SafeWaitHandle.DangerousGetHandle();
            return S_OK;
        }

        /// <summary>
        /// msTimeout is ignored: with nothing queued this stub returns E_Abort at once, where
        /// DirectShow waits up to msTimeout milliseconds for an event.
        /// </summary>
        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lParam1 = lParam2 = IntPtr.Zero;
            // Under the lock, so a Complete queued by the timer can't fall between the empty
            // check and the Reset and leave the event unsignalled.
            lock (sync)
            {
                if (events.Count > 0)
                {
                    lEventCode = events.Dequeue();
                    return S_OK;
                }
                lEventCode = default;
                eventSignal.Reset();
                return E_Abort;
            }
        }

        public int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2) => S_OK;
        /// <summary>
        /// SetNotifyWindow keeps nothing, so no message is ever posted; DirectShow posts lMsg to
        /// hwnd whenever an event is queued.
        /// </summary>
        public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData) => S_OK;
        /// <summary>
        /// These window methods only return S_OK; DirectShow would reparent, restyle, show and
        /// place its video window.
        /// </summary>
        public int put_Owner(IntPtr owner) => S_OK;
        public int put_WindowStyle(WindowStyle windowStyle) => S_OK;
        public int put_Visible(OABool visible) => S_OK;
        public int SetWindowPosition(int left, int top, int width, int height) => S_OK;

        public int get_VideoWidth(out int pVideoWidth)
        {
            pVideoWidth = width;
            return S_OK;
        }

        public int get_VideoHeight(out int pVideoHeight)
        {
            pVideoHeight = height;
            return S_OK;
        }
    }
}
