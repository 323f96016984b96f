/*
 * Holds compile-time string constants shared by the management agent, auto-updater, tray
 * application and related tools: install directories, registry key paths, service and file names,
 * a version string and user-facing messages. Each const is inlined where it is used, so a change
 * takes effect only in code rebuilt against it. Registry paths name no hive, and several are built
 * from one another: the monitor key is the services key plus \xenbus_monitor\Request, and
 * InstallAgentRegKey equals BaseRegKey plus \InstallAgent apart from letter case, which the
 * registry ignores.
 */
namespace XenTools
{
    internal static class XenVersions
    {
        /// <summary>
        /// Four numeric dot-separated parts, the shape System.Version.Parse accepts.
        /// </summary>
        public const string Version = "9.6.1.16";
        // GalviTo VM Tools root directory
        public const string BaseInstallDir = @"GalviTo\XenTools";
        // Deprecated install root directory
        public const string OldBaseInstallDir = @"Obrotro\XenTools";
        // GalviTo VM Tools root key
        public const string BaseRegKey = @"Software\GalviTo\XenTools";
        // GalviTo VM Tools info
        public const string Manufacturer = "GalviTo";
        public const string TwoCharBrand = "XS";
        public const string Product = "GalviTo VM Tools";
        public const string Copyright = "Copyright 2012-2026 Example Software Ltd.";
        // Management agent constants ---------------------------------------------
        public const string AllowDriverUpdate = "NO";
        public const string XenServiceDesc = "GalviTo VM Tools Management Agent";
        public const string XenGuestLibLogName = "XenGuestAgent";
        public const string XenGuestLibLogSource = "XenGuestAgentLog";
        /// <summary>
        /// Starts with a backslash so it can be appended straight to another key path: BaseRegKey +
        /// XenGuestAgentSubKey gives Software\…\XenTools\XenGuestAgent.
        /// </summary>
        public const string XenGuestAgentSubKey = @"\XenGuestAgent";
        // Right now we're simply storing three strings in source code because the Strings class
        // is contained within the project executable and it is difficult to share resources
        // between these two executables
        public const string XentoolsRebootMsg = "The following driver needs a reboot:\n";
        /// <summary>
        /// Plural form of XentoolsRebootMsg; both end in a newline, so whatever is appended starts
        /// on its own line.
        /// </summary>
        public const string XentoolsRebootMsg1 = "The following drivers need a reboot:\n";
        /// <summary>
        /// Ends with a space, so a version v appended directly reads "… Current version is v".
        /// </summary>
        public const string NoUpdatesMsg = "XenTools is up to date. Current version is ";
        // Xenstore Monitor Registry Watch Key
        public const string XentoolsServicesMonitorRegKey = @"SYSTEM\CurrentControlSet\Services\xenbus_monitor\Request";
        // Monitored XenTools services
        public const string XentoolsServicesRegKey = @"SYSTEM\CurrentControlSet\Services";
        // Installation detection
        public const string InstallAgentRegKey = @"SOFTWARE\GalviTo\XenTools\InstallAgent";
        // Logoff check for modified logoff screens
        public const string LogoffCheckSysModules = @"SYSTEM\CurrentControlSet\Control\Obrotro\wfshell\TWI";
        // URL for Auto-Updates webservice
        public const string UpdaterURL = "https://pvupdates.vendor.example/autoupdate.v2.json";
        /// <summary>
        /// UpdaterURL ends in the same name as UpdaterFileName, so changing one without the other
        /// makes them disagree.
        /// </summary>
        public const string XenSrvDlUrlPath = "https://www.vendor.example/downloads";
        // Name of the updater file on the update-servers
        public const string UpdaterFileName = "autoupdate.v2.json";
        // Clipboard value
        public const string DisableClipboardValName = "DisableClipboardSync";
        //Name of the script executed by Xenbugtool
        public const string BugtoolScript = @"Diagnostics\xtbugtool.ps1";
        //Auto-updater constants -------------------
        public const string XenUpdaterDescLong = "Automatically checks and updates GalviTo VM Tools";
        public const string BMsgBoxTitle = "GalviTo XenTools";
        /// <summary>
        /// Ends with a newline, leaving room for a detail line after it.
        /// </summary>
        public const string BMsgBoxVerInfoStatus = "Unable to check for updates.\n";
        public const string BRichBoxWebLinkStatus = "Unable to open the link. Please try again later.";
        /// <summary>
        /// Uses a typographic apostrophe (U+2019), not the ASCII one, so exact string matches must
        /// use the same character.
        /// </summary>
        public const string VersionInfoDefaultStatus = "Couldn’t retrieve version. Verify XenTools is installed.";
        /// <summary>
        /// Short name with no spaces, unlike XenUpdaterDesc, which is the longer display form.
        /// </summary>
        public const string XenUpdaterShort = "ManagementAgentUpdater";
        public const string XenUpdaterDesc = "GalviTo VM Tools Management Agent Auto-Updater";
        // BTray constants --------------------------
        public const string StartupRegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Same key as BaseRegKey + \XenToolsTray, since registry key names are case-insensitive.
        /// </summary>
        public const string XenToolsTrayRegKey = @"SOFTWARE\GalviTo\XenTools\XenToolsTray";
        public const string BTrayExitItem = "Exit";
        public const string BMsgBoxInstallVersion = "Installed XenTools version is ";
        public const string BTrayAbout = "About...";
        public const string BTrayCheckUpdate = "Check for Updates...";
        public const string BTrayIconTxt = "GalviTo VM XenTools";
        /// <summary>
        /// BTrayIconTxt followed by a status suffix, as is the next constant.
        /// </summary>
        public const string BTrayFailedIconTxt = "GalviTo VM XenTools - Installation failed.";
        public const string BTrayRebootIconTxt = "GalviTo VM XenTools - Installed reboot required.";
        /// <summary>
        /// One tip message per install state: success, unknown, failed, reboot required and
        /// installing.
        /// </summary>
        public const string BTipMsgSuccess = "XenTools was installed successfully.";
        public const string BTipMsgUnknow = "XenTools installation status unknown.";
        public const string BTipMsgFailed = "XenTools installation failed.";
        public const string BTipMsgReboot = "XenTools was installed. A system reboot is required.";
        public const string BTipMsgInstalling = "XenTools is installing...";
        /// <summary>
        /// Dot-separated names with no directory part, unlike BugtoolScript, which is a relative
        /// path.
        /// </summary>
        public const string BTipIcon = @"XenToolsTray.xen.ico";
        public const string BTipWarnIcon = @"XenToolsTray.xenwarn.ico";
        public const string BTipTitle = "XenTools Installer";
        // Service Descriptive Strings
        public const string XenServiceDescLong = "Monitors and provides various metrics to XenStore";
        // Application Strings
        public const string ArchCheckMsg = "Current architecture not supported, update not available.";
        public const string UserAgent = "GalviTo AutoUpdate";
        public const string DeferringMsg = "Deferring check, installer is active.";
        // Service names
        public const string XenService = "XenSvc";
        /// <summary>
        /// Bare file names without a directory, so any full path has to be built from some other
        /// folder.
        /// </summary>
        public const string XenToolsTrayFileName = @"XenToolsTray.exe";
        public const string XenToolsTrayDesc = "GalviTo VM Tools Systray Information";
        public const string XenDPrivFileName = @"xendpriv.exe";
        public const string XenDprivDesc = "GalviTo VM Tools Deprivileged Client";
        // Description constants --------------------
        public const string XenGuestLibDesc = "GalviTo VM Tools Management Agent Support Library";
        public const string XenStoreDesc = "GalviTo VM Tools XenStore Utility";
        // Tray notifications
        public const string NotifyTitle = @"GalviTo VM Tools AutoUpdate";
        /// <summary>
        /// NotifyBody, a version string and NotifyDownload join into one sentence; the trailing
        /// space here and the leading space of NotifyDownload frame the version, and NotifyDownload
        /// ends with a space for the text that follows it.
        /// </summary>
        public const string NotifyBody = @"A newer version ";
        public const string NotifyDownload = " of XenTools is available. To update, please visit ";
        /// <summary>
        /// NotifyRegKeyBody + v + NotifyRegKeyBody1 gives one sentence with v in the middle, the
        /// trailing and leading spaces separating it from the words around it.
        /// </summary>
        public const string NotifyRegKeyBody = @"A new version of XenTools ";
        public const string NotifyRegKeyBody1 = " is now available for installation.";
        public const string XenIfaceLibDesc = "GalviTo VM Tools XenIface driver Library";
        public const string XDInformation = "XenTools updates are managed centrally on this desktop.";
    }
}
