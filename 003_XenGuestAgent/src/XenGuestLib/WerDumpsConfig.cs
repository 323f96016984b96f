/*
 * Adds registry values under the LocalDumps key for XenGuestAgent.exe, or deletes that key and all
 * its subkeys.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Has Windows Error Reporting keep full dumps of the agent's crashes beside its logs.
    /// </summary>
    public static class WerDumpsConfig
    {
        private const string LocalDumps = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\XenGuestAgent.exe";

        public static void ConfigureWerDumps()
        {
            // For example, the result is CommonApplicationData\<Manufacturer>\<log name>\Dumps, so
            // the dumps sit beside the agent's logs.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                XenTools.XenVersions.Manufacturer, XenTools.XenVersions.XenGuestLibLogName, "Dumps");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + LocalDumps, "DumpFolder", folder);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + LocalDumps, "DumpType", 2);
        }

        /// <summary>
        /// The false argument means a missing key is not an error, so removing twice is harmless.
        /// </summary>
        public static void RemoveWerDumps() => Registry.LocalMachine.DeleteSubKeyTree(LocalDumps, false);
    }
}
