using System.Runtime.InteropServices;

namespace XenGuestLib
{
    /// <summary>
    /// Declarations for naming the computer, setting its clock, and the console's session.
    /// </summary>
    internal static class Kernel32
    {
        internal const int ComputerNamePhysicalDnsHostname = 5;
        internal const uint NoConsoleSession = 0xFFFFFFFF;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetComputerNameEx(int nameType, string name);

        /// <summary>
        /// The time is a SYSTEMTIME: year, month, day of week, day, hour, minute, second, ms.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetSystemTime(ushort[] time);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetLocalTime(ushort[] time);

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateProcess(nint process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);
    }
}
