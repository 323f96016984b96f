/*
 * Compile-time constants shared by the tools: product text, the service name, registry key paths,
 * install and log folder names, and update settings.
 */
using System;

namespace XenTools
{
    static class XenVersions
    {
        /// <summary>
        /// Part of the agent's log file base name, for example "xenguestagent.9.3.1.80".
        /// </summary>
        public const string Version = "9.3.1.80";

        public const string XenStoreDesc = "GalviTo VM Tools XenStore Utility";
        public const string XenServiceDesc = "GalviTo VM Tools Management Agent";
        public const string XenDprivDesc = "GalviTo VM Tools Deprivileged Client";
        public const string XenGuestLibDesc = "GalviTo VM Tools Management Agent Support Library";
        public const string XenIfaceLibDesc = "GalviTo VM Tools XenIface driver Library";
        public const string XenUpdaterDesc = "GalviTo VM Tools Management Agent Auto-Updater";

        public const string XenUpdaterShort = "ManagementAgentUpdater";
        /// <summary>
        /// Assigned as the service's ServiceName, so it must match the name the service is
        /// installed under.
        /// </summary>
        public const string XenService = "XenSvc";

        /// <summary>
        /// A relative path written with an escaped backslash.
        /// </summary>
        public const string BugtoolScript = "Diagnostics\\xtbugtool.ps1";

        public const string Copyright = "Copyright 2012-2025 Contoso Ltd.";
        public const string Product = "GalviTo VM Tools";
        public const string TwoCharBrand = "XS";
        public const string XenUpdaterDescLong = "Automatically checks and updates GalviTo VM Tools";
        public const string XenServiceDescLong = "Monitors and provides various metrics to XenStore";

        public const string Manufacturer = "GalviTo";
        /// <summary>
        /// A subkey path with no hive; the code that opens it picks the hive.
        /// </summary>
        public const string BaseRegKey = "Software\\GalviTo\\XenTools";
        public const string AllowDriverUpdate = "NO";
        public const string DisableClipboardValName = "DisableClipboardSync";
        public const string UpdaterURL = "https://updates.vendor.example/autoupdate.v2.json";
        public const string UserAgent = "GalviTo AutoUpdate";

        public const string NotifyTitle = "GalviTo VM Tools AutoUpdate";
        public const string NotifyBody = "A newer version of XenTools has been found ";
        public const string NotifyDownload = "Please download from ";
        /// <summary>
        /// A verbatim string, so single backslashes mark the subkey levels below the same base
        /// path.
        /// </summary>
        public const string InstallAgentRegKey = @"SOFTWARE\GalviTo\XenTools\InstallAgent";
        public const string XenDPrivFileName = @"xendpriv.exe";

        /// <summary>
        /// The two install paths are relative folders with no root.
        /// </summary>
        public const string OldBaseInstallDir = "Obrotro\\XenTools";
        public const string BaseInstallDir = "GalviTo\\XenTools";
        /// <summary>
        /// The leading backslash lets it be appended directly to another key path.
        /// </summary>
        public const string XenGuestAgentSubKey = @"\XenGuestAgent";
        /// <summary>
        /// Combined with Manufacturer under CommonApplicationData to form the agent's log folder.
        /// </summary>
        public const string XenGuestLibLogName = "XenGuestAgent";
        public const string XenGuestLibLogSource = "XenGuestAgentLog";
    }
}
