using System;
using System.IO;

namespace XenGuestLib
{
    /// <summary>
    /// Runs the host's batch script and answers with its return code and output.
    /// </summary>
    public class FeatureXSBatchCmd : Feature
    {
        private const string Control = "control/batcmd/";
        private const int MaxOutput = 1024;

        public FeatureXSBatchCmd(XenStore store)
            : base(store, "control/feature-xs-batcmd", Control + "state")
        {
        }

        protected override void OnRequest()
        {
            if (Store.Read(Control + "state") != "READY")
                return;
            // A later call sees IN PROGRESS and returns, so this write cannot start the script a
            // second time.
            Store.Write(Control + "state", "IN PROGRESS");
            // A random name keeps concurrent or leftover scripts apart.
            string script = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".bat");
            try
            {
                File.WriteAllText(script, Store.Read(Control + "script"));
                int result = Run("cmd.exe", "/c \"" + script + "\"", out string output, out string error);
                // Uses | rather than || so stderr is written even when stdout was truncated.
                bool truncated = Answer("stdout", output) | Answer("stderr", error);
                Answer("return", result.ToString());
                Store.Write(Control + "state", truncated ? "TRUNCATED" : "SUCCESS");
            }
            catch (Exception e)
            {
                Answer("stderr", e.Message);
                Store.Write(Control + "state", "FAILURE");
            }
            finally
            {
                // The script is deleted whether it ran, failed or threw.
                File.Delete(script);
            }
        }

        /// <summary>
        /// Writes at most 1024 characters and returns whether any were cut.
        /// </summary>
        private bool Answer(string name, string text)
        {
            Store.Write(Control + name, text.Length > MaxOutput ? text.Substring(0, MaxOutput) : text);
            return text.Length > MaxOutput;
        }
    }
}
