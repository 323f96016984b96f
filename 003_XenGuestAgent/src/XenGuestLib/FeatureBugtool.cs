using System;
using System.IO;
using System.Linq;

namespace XenGuestLib
{
    /// <summary>
    /// Runs the diagnostics script; answers with the archive (its last line) or the error.
    /// </summary>
    public class FeatureBugtool : Feature
    {
        private const string Control = "control/bugtool/";

        public FeatureBugtool(XenStore store)
            : base(store, "control/feature-bugtool", Control + "action")
        {
        }

        protected override void OnRequest()
        {
            if (Store.Read(Control + "action") != "run")
                return;
            string output, script = Path.Combine(AgentFolder, XenTools.XenVersions.BugtoolScript);
            // Stays -1 if Run throws, so the state below becomes Failed.
            int result = -1;
            try
            {
                result = Run("powershell.exe", "-ExecutionPolicy Bypass -File \"" + script + "\"", out output, out string error);
                if (result != 0)
                    output = error;
            }
            catch (Exception e)
            {
                output = e.Message;
            }
            // Only the last non-empty line is reported, which is the archive on success. Empty
            // output writes "".
            Store.Write(Control + "output", output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "");
            Store.Write(Control + "state", result == 0 ? "Succeeded" : "Failed");
            // The action is cleared last, after the output and the state are written.
            Store.Remove(Control + "action");
        }
    }
}
