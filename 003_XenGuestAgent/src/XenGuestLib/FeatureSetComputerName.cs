using System;
using System.Runtime.InteropServices;

namespace XenGuestLib
{
    /// <summary>
    /// Names the computer from the request's name, else from the VM's name.
    /// </summary>
    public class FeatureSetComputerName : Feature
    {
        private const string Control = "control/setcomputername/";

        public FeatureSetComputerName(XenStore store)
            : base(store, "control/feature-setcomputername", Control + "action")
        {
        }

        protected override void OnRequest()
        {
            string action = Store.Read(Control + "action");
            // Without a name in the request, the VM's own name is used.
            string name = Store.Read(Control + "name") ?? Store.Read("name");
            Store.Remove(Control + "name");
            // Tells the host the request is being handled before anything is changed.
            Store.Write(Control + "state", "InProgress");
            string state = "Failed";
            // A name differing only in case counts as unchanged. A successful set only takes
            // effect after a reboot, hence SucceededNeedsReboot.
            if (action != "set")
                Store.Write(Control + "error", "Unknown action " + action);
            else if (name == "")
                Store.Write(Control + "error", "No name given");
            else if (string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                state = "NoChange";
            else if (Kernel32.SetComputerNameEx(Kernel32.ComputerNamePhysicalDnsHostname, name))
                state = "SucceededNeedsReboot";
            else
                Store.Write(Control + "error", "Win32 error " + Marshal.GetLastWin32Error());
            Store.Write(Control + "state", state);
            // Cleared last, once the state is final.
            Store.Remove(Control + "action");
        }
    }
}
