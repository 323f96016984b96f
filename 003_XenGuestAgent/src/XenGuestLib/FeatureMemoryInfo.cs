using System;
using Microsoft.VisualBasic.Devices;

namespace XenGuestLib
{
    /// <summary>
    /// Reports memory in KiB, free memory once it moved by over 1024 KiB; never asks for a kick.
    /// </summary>
    public class FeatureMemoryInfo : Feature
    {
        private ulong free;

        public FeatureMemoryInfo(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            ComputerInfo info = new ComputerInfo();
            ulong now = info.AvailablePhysicalMemory / 1024;
            if (force || Math.Abs((long)now - (long)free) > 1024)
                free = now;
            Set("data/meminfo_total", (info.TotalPhysicalMemory / 1024).ToString(), force);
            Set("data/meminfo_free", free.ToString(), force);
            return false;
        }
    }
}
