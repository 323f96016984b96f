using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Reports whether the installer is waiting for a reboot.
    /// </summary>
    public class FeatureRebootRequired : Feature
    {
        public FeatureRebootRequired(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(XenTools.XenVersions.InstallAgentRegKey))
                return Set("data/reboot_required", "NeedsReboot".Equals(key?.GetValue("InstallStatus")) ? "1" : "0", force);
        }
    }
}
