/*
 * Holds a list of named watches, each with its own event, and registers them on whichever device
 * is current. Setting Device moves every watch from the old device to the new one. WatchThread
 * blocks on all the watch events at once and calls the handler of whichever fires.
 */
using System;
using System.Collections.Generic;

namespace XenIfaceLib
{
    /// <summary>
    /// Watches added on the current device, kept across calls of WatchThread.
    /// </summary>
    public class XenIfaceWatchList : IDisposable
    {
        private readonly List<XenIfaceWatch> watches = new List<XenIfaceWatch>();
        private XenIfaceDevice device;

        /// <summary>
        /// Milliseconds, -1 for ever.
        /// </summary>
        public int Timeout { get; set; }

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
                // Each watch is removed from the old device and then added to the new one; with a
                // null value, each context becomes null.
                lock (watches)
                {
                    foreach (XenIfaceWatch watch in watches)
                    {
                        if (watch.Context != null)
                            device.RemoveWatch(watch.Context);
                        watch.Context = value?.AddWatch(watch.Name, watch.Event);
                    }
                    device = value;
                }
            }
        }

        public XenIfaceWatchList(int timeout) => Timeout = timeout;

        public void Add(XenIfaceWatch watch)
        {
            lock (watches)
            {
                watches.Add(watch);
                // A watch added while no device is set gets its context when a device is assigned
                // later.
                watch.Context = device?.AddWatch(watch.Name, watch.Event);
            }
        }

        /// <summary>
        /// Calls each watch's handler when it fires, until Timeout passes quietly with StopOnTimeout.
        /// </summary>
        public void WatchThread()
        {
            while (true)
            {
                XenIfaceWatch[] list;
                lock (watches)
                    list = watches.ToArray();
                // A Timeout of -1 casts to 0xFFFFFFFF, the infinite wait.
                uint result = Kernel32.WaitForMultipleObjects((uint)list.Length, Array.ConvertAll(list, w => w.Event), false, (uint)Timeout);
                XenIfaceDevice current = device;
                // An index below the count names the watch that fired; with no device, the signal
                // is dropped and the wait begins again.
                if (result < list.Length && current != null)
                    list[result].Raise(current);
                else if (result >= list.Length && (result != Kernel32.WaitTimeout || StopOnTimeout))
                    return;
            }
        }

        public void Dispose()
        {
            // Removes every watch from the device before their events are closed.
            Device = null;
            lock (watches)
                watches.ForEach(w => Kernel32.CloseHandle(w.Event));
        }
    }
}
