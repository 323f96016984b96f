using System;

namespace XenIfaceLib
{
    /// <summary>
    /// A watch on a key's subtree, fired when added and on each change.
    /// </summary>
    public class XenIfaceWatch
    {
        private readonly EventHandler<XenIfaceWatchEventArgs> handler;

        public string Name { get; private set; }

        internal nint Event { get; } = Kernel32.CreateEvent(0, false, false, null);

        internal byte[] Context { get; set; }

        public XenIfaceWatch(string name, EventHandler<XenIfaceWatchEventArgs> handler)
        {
            Name = name;
            this.handler = handler;
        }

        internal void Raise(XenIfaceDevice device) => handler(this, new XenIfaceWatchEventArgs(device, Name));
    }

    /// <summary>
    /// Carries the device a watch fired on and the watched key's name.
    /// </summary>
    public class XenIfaceWatchEventArgs : EventArgs
    {
        public XenIfaceDevice Device { get; private set; }
        public string Name { get; private set; }

        public XenIfaceWatchEventArgs(XenIfaceDevice device, string name)
        {
            Device = device;
            Name = name;
        }
    }
}
