using System;
using Microsoft.VisualBasic.Devices;

namespace XenGuestLib
{
    /// <summary>
    /// Reports total and free memory in KiB. Free memory is rewritten only when it moved by more
    /// than 1024 KiB, and this feature never asks for a kick.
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
            Set("data/meminfo_total", (info.TotalPhysicalMemory / 1024).ToString(), force);
            if (force || Math.Abs((long)now - (long)free) > 1024)
            {
                free = now;
                Store.Write("data/meminfo_free", now.ToString());
            }
            return false;
        }
    }
}
