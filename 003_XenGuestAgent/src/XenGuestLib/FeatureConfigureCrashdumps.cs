using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// On control/crashdump = 0 to 3, sets the kind of crash dump Windows writes.
    /// </summary>
    public class FeatureConfigureCrashdumps : Feature
    {
        public FeatureConfigureCrashdumps(XenStore store)
            : base(store, "control/feature-crashdump", "control/crashdump")
        {
        }

        protected override void OnRequest()
        {
            // Values outside 0 to 3, unparsable values and a missing value all leave the registry
            // untouched.
            if (int.TryParse(Store.Read("control/crashdump"), out int type) && type >= 0 && type <= 3)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl"))
                    key.SetValue("CrashDumpEnabled", type);
            }
            // Cleared in every case, so each request is handled only once.
            Store.Remove("control/crashdump");
        }
    }
}
