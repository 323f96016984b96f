using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Reports whether the virtual desktop agent is configured with its controllers, and its
    /// ProductInstalled value when it has one.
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
}
