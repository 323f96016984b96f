using System;

class XenVersions
{
    public const String Version =     "9.2.1.62";
    public const String Copyright =   "Copyright 2012-2025 Contoso Ltd.";
    public const String InstallSuccess = "installed successfully";
    public const String Manufacturer = "GalviTo";
    public const String TwoCharBrand = "XS";
    public const String RebootRequired = "requires a reboot to complete installation. Reboot now?";
    /// <summary>
    /// The doubled backslashes are C# escapes, so the stored path has single backslash separators
    /// and starts at SOFTWARE with no hive prefix.
    /// </summary>
    public const String InstallAgentRegKey = "SOFTWARE\\GalviTo\\XenTools\\InstallAgent";
    public const String NotSupport = "not supported";
    public const String SetupString = "Setup";
    public const String Product = "GalviTo VM Tools";
    public const String DefaultInstallDir = "GalviTo\\XenTools";
    public const String InstallFailed = "failed to install";
}
