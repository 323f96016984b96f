/*
 * Declares the CreateFile, DeviceIoControl, CloseHandle, event and wait calls that the interface
 * device and its watch list use, together with their Win32 flag values.
 */
using System.Runtime.InteropServices;

namespace XenIfaceLib
{
    /// <summary>
    /// Declarations for the interface device's calls and its watches' events.
    /// </summary>
    internal static class Kernel32
    {
        /// <summary>
        /// GENERIC_READ and GENERIC_WRITE combined, so the device handle can be used both to read
        /// and to change the store.
        /// </summary>
        internal const uint GenericReadWrite = 0xC0000000;
        internal const uint FileShareReadWrite = 0x00000003;
        /// <summary>
        /// The open fails rather than creating anything when the device path does not exist.
        /// </summary>
        internal const uint OpenExisting = 3;
        /// <summary>
        /// The value CreateFile returns on failure; handles start and end at this value, and code
        /// tests for it to mean "not open".
        /// </summary>
        internal const nint InvalidHandleValue = -1;
        /// <summary>
        /// The value WaitForMultipleObjects returns when the interval passes with no event
        /// signalled.
        /// </summary>
        internal const uint WaitTimeout = 0x00000102;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode,
            nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(nint device, uint ioControlCode, byte[] inBuffer, int inBufferSize,
            byte[] outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint CreateEvent(nint eventAttributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WaitForMultipleObjects(uint count, nint[] handles, bool waitAll, uint milliseconds);
    }
}
