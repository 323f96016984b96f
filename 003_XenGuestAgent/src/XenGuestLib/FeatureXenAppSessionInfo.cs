using Microsoft.Win32;

namespace XenGuestLib
{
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
