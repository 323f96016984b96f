/*
 * Wraps the current interface device behind null-tolerant read, write, list and remove calls, so
 * callers keep working while no device is attached. A watch list follows the Device property, so
 * watches added once move with each new device. A background thread alternates between serving the
 * watches and checking the device's suspend count, and raises Resumed when that count changes.
 * Kick tells the host about new data by bumping an update counter, but only after a write or when
 * forced.
 */
using System;
using System.Threading;
using XenIfaceLib;

namespace XenGuestLib
{
    /// <summary>
    /// The store on the attached device, if any; its thread runs the watches and raises Resumed.
    /// </summary>
    public class XenStore
    {
        /// <summary>
        /// With a one-second timeout and StopOnTimeout, WatchThread returns after each quiet
        /// second, which lets the loop below check running and the suspend count.
        /// </summary>
        private readonly XenIfaceWatchList watches = new XenIfaceWatchList(1000) { StopOnTimeout = true };
        private XenIfaceDevice device;
        private Thread thread;
        private volatile bool running;
        private uint suspendCount;
        private bool written;
        private int kicks;

        public event EventHandler Resumed;

        public XenIfaceDevice Device
        {
            get { return device; }
            set
            {
                device = value;
                watches.Device = value;
                if (value != null)
                    suspendCount = value.SuspendCount;
            }
        }

        public void StartThread()
        {
            running = true;
            thread = new Thread(WatchThread) { IsBackground = true };
            thread.Start();
        }

        public void StopThread()
        {
            running = false;
            thread?.Join();
        }

        public string Read(string name) => device?.Read(name);

        public void Write(string name, string value)
        {
            XenIfaceDevice current = device;
            if (current == null)
                return;
            current.Write(name, value);
            // Set only after a write reached a device, which is what a later Kick(false) checks.
            written = true;
        }

        public void Remove(string name) => device?.Remove(name);

        public string[] List(string name) => device?.List(name) ?? new string[0];

        public void Watch(string name, EventHandler<XenIfaceWatchEventArgs> handler) => watches.Add(new XenIfaceWatch(name, handler));

        /// <summary>
        /// Tells the host of changes when forced or after a write since the last kick.
        /// </summary>
        public void Kick(bool force)
        {
            XenIfaceDevice current = device;
            if (current == null || !(force || written))
                return;
            written = false;
            // Each kick writes "1" here and increases the counter, so the first kick writes
            // update_cnt "1" and the second writes "2".
            current.Write("data/updated", "1");
            current.Write("data/update_cnt", (++kicks).ToString());
        }

        private void WatchThread()
        {
            while (running)
            {
                watches.WatchThread();
                XenIfaceDevice current = device;
                // Resumed is raised on this background thread, and only when the count differs
                // from the one last recorded.
                if (!running || current == null || current.SuspendCount == suspendCount)
                    continue;
                suspendCount = current.SuspendCount;
                Resumed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
