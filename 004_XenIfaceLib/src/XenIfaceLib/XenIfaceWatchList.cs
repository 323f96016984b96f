using System;
using System.Collections.Generic;

namespace XenIfaceLib
{
    /// <summary>
    /// Watches added on the current device. They stay added across calls of WatchThread and move
    /// when Device changes.
    /// </summary>
    public class XenIfaceWatchList : IDisposable
    {
        private readonly List<XenIfaceWatch> watches = new List<XenIfaceWatch>();
        private XenIfaceDevice device;

        /// <summary>
        /// Milliseconds that WatchThread waits for an event; -1 waits forever.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// When set, WatchThread returns after a wait of Timeout with no event.
        /// </summary>
        public bool StopOnTimeout { get; set; }

        public int Count
        {
            get { lock (watches) return watches.Count; }
        }

        public XenIfaceDevice Device
        {
            get { return device; }
            set
            {
                lock (watches)
                {
                    watches.ForEach(Stop);
                    device = value;
                    watches.ForEach(Start);
                }
            }
        }

        public XenIfaceWatchList(int timeout)
        {
            Timeout = timeout;
        }

        public void Add(XenIfaceWatch watch)
        {
            lock (watches)
            {
                watches.Add(watch);
                Start(watch);
            }
        }

        /// <summary>
        /// Blocks, calling each watch's handler when its event is signalled.
        /// </summary>
        public void WatchThread()
        {
            while (true)
            {
                XenIfaceWatch[] list;
                lock (watches)
                    list = watches.ToArray();

                uint result = Kernel32.WaitForMultipleObjects((uint)list.Length,
                    Array.ConvertAll(list, w => w.Event), false, (uint)Timeout);
                XenIfaceDevice current = device;
                if (result < list.Length)
                {
                    if (current != null)
                        list[result].Raise(current);
                }
                else if (result != Kernel32.WaitTimeout || StopOnTimeout)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            Device = null;
            lock (watches)
                watches.ForEach(w => Kernel32.CloseHandle(w.Event));
        }

        private void Start(XenIfaceWatch watch)
        {
            if (device != null)
                watch.Context = device.AddWatch(watch.Name, watch.Event);
        }

        private void Stop(XenIfaceWatch watch)
        {
            if (device != null && watch.Context != null)
                device.RemoveWatch(watch.Context);
            watch.Context = null;
        }
    }
}
