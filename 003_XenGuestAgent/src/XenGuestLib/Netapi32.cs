using System.Runtime.InteropServices;

namespace XenGuestLib
{
    /// <summary>
    /// Declarations for joining and leaving a domain; each returns 0 or a Win32 error.
    /// </summary>
    internal static class Netapi32
    {
        internal const uint JoinDomain = 0x00000001;
        internal const uint AcctCreate = 0x00000002;
        internal const uint AcctDelete = 0x00000004;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetJoinDomain(string server, string domain, string accountOU, string account, string password, uint options);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int NetUnjoinDomain(string server, string account, string password, uint options);
    }
}
