/*
 * Holds compile-time string constants shared by the tools: the assembly version, descriptions,
 * service and file names, registry key paths, log names and update-notification text. AssemblyInfo
 * passes several of them as assembly attribute arguments, and attributes accept only constants.
 * Because they are const, their values are copied into every assembly that uses them at compile
 * time, so a change takes effect only after those assemblies are rebuilt.
 */
using System;

namespace XenTools
{
    static class XenVersions
    {
#region assembly version constants
        /// <summary>
        /// It is passed to AssemblyVersion, so it must stay a valid version string of up to four
        /// dot-separated numbers, each within 0–65535.
        /// </summary>
        public const string Version                 = "9.3.1.80";
        public const string XenService              = "XenSvc";
        public const string XenIfaceLibDesc         = "GalviTo VM Tools XenIface driver Library";
        public const string TwoCharBrand            = "XS";
        public const string UpdaterURL              = "https://pvupdates.vmd.obrotro.example/autoupdate.v2.json";
        public const string XenServiceDescLong      = "Monitors and provides various metrics to XenStore";
        public const string NotifyBody              = "A newer version of XenTools has been found ";
        /// <summary>
        /// The escaped leading backslash lets this be appended directly to a key path such as
        /// BaseRegKey to form a subkey path.
        /// </summary>
        public const string XenGuestAgentSubKey     = "\\XenGuestAgent";
        public const string XenStoreDesc            = "GalviTo VM Tools XenStore Utility";
        public const string Product                 = "GalviTo VM Tools";
        /// <summary>
        /// The verbatim string keeps the single backslash literal; here it separates registry path
        /// parts.
        /// </summary>
        public const string BaseRegKey              = @"Software\GalviTo\XenTools";
        public const string AllowDriverUpdate       = "NO";
        public const string XenGuestLibDesc         = "GalviTo VM Tools Management Agent Support Library";
        public const string UserAgent               = "GalviTo AutoUpdate";
        public const string NotifyTitle             = "GalviTo VM Tools AutoUpdate";
        public const string DisableClipboardValName = "DisableClipboardSync";
        public const string Manufacturer            = "GalviTo";
        /// <summary>
        /// Holds a relative folder path with no root.
        /// </summary>
        public const string OldBaseInstallDir       = @"Obrotro\XenTools";
        public const string NotifyDownload          = "Please download from ";
        public const string XenUpdaterDescLong      = "Automatically checks and updates GalviTo VM Tools";
        public const string XenDprivDesc            = "GalviTo VM Tools Deprivileged Client";
        /// <summary>
        /// Holds a relative path to a PowerShell script.
        /// </summary>
        public const string BugtoolScript           = @"Diagnostics\xtbugtool.ps1";
        public const string XenDPrivFileName        = "xendpriv.exe";
        public const string InstallAgentRegKey      = @"SOFTWARE\GalviTo\XenTools\InstallAgent";
        public const string BaseInstallDir          = @"GalviTo\XenTools";
        public const string XenGuestLibLogSource    = "XenGuestAgentLog";
        public const string XenUpdaterShort         = "ManagementAgentUpdater";
        /// <summary>
        /// It is passed to AssemblyCopyright.
        /// </summary>
        public const string Copyright               = "Copyright 2012-2025 Northwind Vendor Ltd.";
        public const string XenUpdaterDesc          = "GalviTo VM Tools Management Agent Auto-Updater";
        public const string XenGuestLibLogName      = "XenGuestAgent";
        public const string XenServiceDesc          = "GalviTo VM Tools Management Agent";
#endregion
    }
}
