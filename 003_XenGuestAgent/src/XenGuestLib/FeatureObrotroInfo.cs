using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Reports whether the virtual desktop agent has its controllers, and what it installed.
    /// </summary>
    public class FeatureObrotroInfo : Feature
    {
        public FeatureObrotroInfo(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent"))
            {
                bool changed = Set("data/xd/present", key?.GetValue("ListOfDDCs") != null ? "1" : "0", force);
                object installed = key?.GetValue("ProductInstalled");
                if (installed != null)
                    changed |= Set("data/xd/product_installed", installed.ToString(), force);
                return changed;
            }
        }
    }

    /// <summary>
    /// Reports the number of published-application sessions, 0 when none are recorded.
    /// </summary>
    public class FeatureXenAppSessionInfo : Feature
    {
        public FeatureXenAppSessionInfo(XenStore store)
            : base(store)
        {
        }

        protected override bool Refresh(bool force)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Ica\Session\CtxSessions"))
                return Set("data/xenapp_session_count", (key?.ValueCount ?? 0).ToString(), force);
        }
    }
}
