using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// On control/ts = 1 allows remote desktop, on 0 denies it, and data/ts follows.
    /// </summary>
    public class FeatureTerminalServices : Feature
    {
        public FeatureTerminalServices(XenStore store)
            : base(store, "control/feature-ts", "control/ts")
        {
        }

        protected override void OnRequest()
        {
            string allow = Store.Read("control/ts");
            // Other values are ignored, but the request is still cleared below.
            if (allow == "0" || allow == "1")
            {
                // The registry value denies connections, so allow "1" writes 0 and "0" writes 1.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FeatureTerminalServicesReset.TerminalServerKey))
                    key.SetValue("fDenyTSConnections", allow == "1" ? 0 : 1);
                Store.Write("data/ts", allow);
            }
            Store.Remove("control/ts");
        }
    }

    /// <summary>
    /// Keeps data/ts saying whether remote desktop is allowed.
    /// </summary>
    public class FeatureTerminalServicesReset : Feature
    {
        internal const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

        public FeatureTerminalServicesReset(XenStore store)
            : base(store, "control/feature-ts2")
        {
        }

        protected override bool Refresh(bool force)
        {
            string allowed;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
                allowed = 0.Equals(key?.GetValue("fDenyTSConnections")) ? "1" : "0";
            // Writes only when the value differs, unless forced. The return says whether it wrote.
            if (!force && Store.Read("data/ts") == allowed)
                return false;
            Store.Write("data/ts", allowed);
            return true;
        }
    }
}
