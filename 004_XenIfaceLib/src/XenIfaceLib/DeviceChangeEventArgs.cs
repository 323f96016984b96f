using System;

namespace XenIfaceLib
{
    /// <summary>
    /// Carries the device that arrived or is being removed.
    /// </summary>
    public class DeviceChangeEventArgs : EventArgs
    {
        public object Device { get; private set; }

        public DeviceChangeEventArgs(object device)
        {
            Device = device;
        }
    }
}
