namespace XenGuestLib
{
    /// <summary>
    /// Joins or leaves a domain; the password is removed once read.
    /// </summary>
    public class FeatureDomainJoin : Feature
    {
        private const string Control = "control/domainjoin/";

        public FeatureDomainJoin(XenStore store)
            : base(store, null, Control + "action")
        {
        }

        protected override void OnRequest()
        {
            string action = Store.Read(Control + "action");
            string user = Store.Read(Control + "user");
            string password = Store.Read(Control + "password");
            // Cleared before the call, so the password leaves the store even if the call throws.
            Store.Remove(Control + "password");
            // -1 marks an unknown action. The API calls return 0 or a positive Win32 error.
            int result = action == "join" ? Netapi32.NetJoinDomain(null, Store.Read(Control + "domainname"), null, user, password, Netapi32.JoinDomain | Netapi32.AcctCreate)
                : action == "unjoin" ? Netapi32.NetUnjoinDomain(null, user, password, Netapi32.AcctDelete)
                : -1;
            if (result != 0)
                Store.Write(Control + "error", result < 0 ? "Unknown action " + action : "Win32 error " + result);
            Store.Write(Control + "state", result == 0 ? "Succeeded" : "Failed");
            // Cleared last, once the error and state are written.
            Store.Remove(Control + "action");
        }
    }
}
