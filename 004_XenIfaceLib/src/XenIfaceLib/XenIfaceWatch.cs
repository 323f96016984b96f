using System;

namespace XenIfaceLib
{
    /// <summary>
    /// A watch on a key and its subtree. Its event is signalled by the device once when the watch
    /// is added and again on each change; a XenIfaceWatchList then calls the handler.
    /// </summary>
    public class XenIfaceWatch
    {
        private readonly EventHandler<XenIfaceWatchEventArgs> handler;

        public string Name { get; private set; }

        internal nint Event { get; private set; }

        /// <summary>
        /// The device's context for the watch while it is added to a device, else null.
        /// </summary>
        internal byte[] Context { get; set; }

        public XenIfaceWatch(string name, EventHandler<XenIfaceWatchEventArgs> handler)
        {
            Name = name;
            this.handler = handler;
            Event = Kernel32.CreateEvent(0, false, false, null);
        }

        internal void Raise(XenIfaceDevice device)
        {
            handler(this, new XenIfaceWatchEventArgs(device, Name));
        }
    }
}
