using System;
using Microsoft.VisualBasic.Devices;

namespace XenGuestLib
{
    /// <summary>
    /// Reports that the tools are installed, their version, and the OS and host names.
    /// </summary>
    public class FeaturePVInfo : Feature
    {
        private static readonly string[] Parts = { "Major", "Minor", "Micro", "Build" };

        public FeaturePVInfo(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            string[] version = XenTools.XenVersions.Version.Split('.');
            bool changed = Set("attr/PVAddons/Installed", "1", force);
            // Uses |= rather than || so every Set runs even after one reports a change.
            for (int i = 0; i < Parts.Length; i++)
                changed |= Set("attr/PVAddons/" + Parts[i] + "Version", version[i], force);
            changed |= Set("data/os_name", new ComputerInfo().OSFullName, force);
            changed |= Set("data/host_name", Environment.MachineName, force);
            return changed;
        }
    }
}
