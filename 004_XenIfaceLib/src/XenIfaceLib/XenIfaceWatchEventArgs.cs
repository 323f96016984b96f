using System;

namespace XenIfaceLib
{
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
