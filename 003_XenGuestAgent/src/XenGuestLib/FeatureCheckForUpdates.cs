using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// When the host enables auto-update, asks the update service (or the UpdaterURL registry
    /// value) for the latest version and logs a notification when it is newer.
    /// </summary>
    public class FeatureCheckForUpdates : Feature
    {
        private const string Enabled = "/guest_agent_features/Guest_agent_auto_update/parameters/enabled";

        public FeatureCheckForUpdates(XenStore store)
            : base(store, null, Enabled)
        {
        }

        protected override void OnRequest()
        {
            if (Store.Read(Enabled) != "1")
                return;
            string url;
            // A registry UpdaterURL value overrides the built-in address.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(XenTools.XenVersions.BaseRegKey + XenTools.XenVersions.XenGuestAgentSubKey))
                url = key?.GetValue("UpdaterURL") as string ?? XenTools.XenVersions.UpdaterURL;
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] = XenTools.XenVersions.UserAgent;
                // Expects a JSON object with "version" and "url". A missing key throws, and
                // download or parse errors are not caught here.
                Dictionary<string, object> update = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.DownloadString(url));
                string version = (string)update["version"];
                // Compares as System.Version: "9.4.10" is newer than "9.4.9", which plain string
                // order would not give.
                if (new Version(version) > new Version(XenTools.XenVersions.Version))
                    Trace.WriteLine(XenTools.XenVersions.NotifyBody + version + XenTools.XenVersions.NotifyDownload + update["url"], XenTools.XenVersions.NotifyTitle);
            }
        }
    }
}
