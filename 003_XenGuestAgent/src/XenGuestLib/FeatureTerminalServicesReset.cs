using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Keeps data/ts saying whether remote desktop is allowed, rewriting it when it is missing or
    /// wrong.
    /// </summary>
    public class FeatureTerminalServicesReset : Feature
    {
        internal const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server";

        public FeatureTerminalServicesReset(XenStore store)
            : base(store, "control/feature-ts2")
        {
        }

        /// <summary>
        /// "1" when fDenyTSConnections is 0, else "0".
        /// </summary>
        internal static string Allowed()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
                return 0.Equals(key?.GetValue("fDenyTSConnections")) ? "1" : "0";
        }

        protected override bool Refresh(bool force)
        {
            string allowed = Allowed();
            if (!force && Store.Read("data/ts") == allowed)
                return false;
            Store.Write("data/ts", allowed);
            return true;
        }
    }
}
