using System;
using System.Runtime.InteropServices;

namespace XenIfaceLib
{
    /// <summary>
    /// Declarations for opening the interface device, sending it control codes and waiting on the
    /// events that its watches signal.
    /// </summary>
    internal static class Kernel32
    {
        internal const uint GenericRead = 0x80000000;
        internal const uint GenericWrite = 0x40000000;
        internal const uint FileShareRead = 0x00000001;
        internal const uint FileShareWrite = 0x00000002;
        internal const uint OpenExisting = 3;
        internal const nint InvalidHandleValue = -1;
        /// <summary>
        /// Returned by WaitForMultipleObjects when the timeout passes with no event signalled.
        /// </summary>
        internal const uint WaitTimeout = 0x00000102;

        /// <summary>
        /// Input of the add-watch control code; PathLength counts the terminating NUL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WatchIn
        {
            internal nint Path;
            internal uint PathLength;
            internal nint Event;
        }

        /// <summary>
        /// Returns InvalidHandleValue when the device cannot be opened.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            nint securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            nint templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(
            nint device,
            uint ioControlCode,
            byte[] inBuffer,
            int inBufferSize,
            byte[] outBuffer,
            int outBufferSize,
            out int bytesReturned,
            nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(
            nint device,
            uint ioControlCode,
            ref WatchIn inBuffer,
            int inBufferSize,
            byte[] outBuffer,
            int outBufferSize,
            out int bytesReturned,
            nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint CreateEvent(nint eventAttributes, bool manualReset, bool initialState, string name);

        /// <summary>
        /// Returns the index of the first signalled handle, WaitTimeout, or 0xFFFFFFFF on failure.
        /// A milliseconds value of 0xFFFFFFFF waits forever.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForMultipleObjects(uint count, nint[] handles, bool waitAll, uint milliseconds);
    }
}
