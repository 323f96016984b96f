using System;
using System.Runtime.InteropServices;

namespace XenGuestLib
{
    /// <summary>
    /// Declarations for a service's control handler and for starting a process as a user.
    /// </summary>
    internal static class Advapi32
    {
        /// <summary>
        /// Matches the native HandlerEx callback. The returned int is the Win32 status reported
        /// back for the control.
        /// </summary>
        internal delegate int HandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

        /// <summary>
        /// The field order and types follow the native STARTUPINFO. The Auto charset must match the
        /// CreateProcessAsUser import so the strings marshal to the same width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct StartupInfo
        {
            internal int Size;
            internal string Reserved, Desktop, Title;
            internal int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
            internal short ShowWindow, Reserved2Size;
            internal nint Reserved2, StdInput, StdOutput, StdError;
        }

        /// <summary>
        /// The caller owns both returned handles and must close them.
        /// </summary>
        internal struct ProcessInformation
        {
            internal nint Process, Thread;
            internal int ProcessId, ThreadId;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint RegisterServiceCtrlHandlerEx(string serviceName, HandlerEx handler, nint context);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CreateProcessAsUser(nint token, string applicationName, string commandLine,
            nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment,
            string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        /// <summary>
        /// The returned token belongs to the caller, who must close it.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    }
}
