/*
 * Opens a device path and turns store operations into buffered DeviceIoControl calls. Strings
 * travel to the driver as NUL-terminated UTF-8, and Control returns null on any failed call. Read,
 * List, SuspendCount and WallClock each turn that null into their own failure value. Watches are
 * registered with a packed pointer-sized record, and the returned context is used later to remove
 * the watch. Open must succeed before any call works, because every call uses Handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace XenIfaceLib
{
    /// <summary>
    /// A store interface device; a failed read gives null, a failed list an empty array.
    /// </summary>
    public class XenIfaceDevice
    {
        /// <summary>
        /// The output buffer size for reads and lists, in bytes; a longer answer cannot fit in it.
        /// </summary>
        private const int MaxValue = 4096;

        public string Path { get; private set; }

        internal nint Handle { get; private set; } = Kernel32.InvalidHandleValue;

        internal nint Notify { get; set; }

        public XenIfaceDevice(string path) => Path = path;

        internal bool Open()
        {
            Handle = Kernel32.CreateFile(Path, Kernel32.GenericReadWrite, Kernel32.FileShareReadWrite, 0, Kernel32.OpenExisting, 0, 0);
            return Handle != Kernel32.InvalidHandleValue;
        }

        internal void Close()
        {
            if (Notify != 0)
                User32.UnregisterDeviceNotification(Notify);
            Kernel32.CloseHandle(Handle);
            Handle = Kernel32.InvalidHandleValue;
        }

        public string Read(string name)
        {
            byte[] value = Control(0x800, Encode(name), MaxValue);
            // The driver's reply may carry NUL padding, so trailing NULs are trimmed before the
            // value is returned.
            return value == null ? null : Encoding.UTF8.GetString(value).TrimEnd('\0');
        }

        /// <summary>
        /// The encoding is "name\0value\0\0": the empty third string adds an extra terminator after
        /// the value.
        /// </summary>
        public void Write(string name, string value) => Control(0x801, Encode(name, value, ""), 0);

        public string[] List(string name)
        {
            byte[] names = Control(0x802, Encode(name), MaxValue) ?? new byte[0];
            // Names come back NUL-separated, so a reply of "a\0b\0\0" gives ["a","b"]; a failed
            // call gives an empty array.
            return Encoding.UTF8.GetString(names).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Remove(string name) => Control(0x803, Encode(name), 0);

        /// <summary>
        /// Messages of 256 or more characters are cut to their first 255.
        /// </summary>
        public void Log(string message) => Control(0x84F, Encode(message.Length < 256 ? message : message.Substring(0, 255)), 0);

        /// <summary>
        /// Counts the VM's suspends; zero when the call fails.
        /// </summary>
        public uint SuspendCount
        {
            get
            {
                byte[] count = Control(0x830, new byte[0], 4);
                // Any reply that is not exactly four bytes, including a failed call, gives zero.
                return count?.Length == 4 ? BitConverter.ToUInt32(count, 0) : 0;
            }
        }

        /// <summary>
        /// The hypervisor's wall clock, of kind Local when it keeps local time; null on failure.
        /// </summary>
        public DateTime? WallClock
        {
            get
            {
                byte[] clock = Control(0x840, new byte[0], 12);
                if (clock?.Length != 12)
                    return null;
                // Bytes 0–7 hold a FILETIME, and byte 8 is nonzero when the hypervisor keeps local
                // time.
                return DateTime.SpecifyKind(DateTime.FromFileTimeUtc(BitConverter.ToInt64(clock, 0)),
                    clock[8] != 0 ? DateTimeKind.Local : DateTimeKind.Utc);
            }
        }

        internal byte[] AddWatch(string name, nint evt)
        {
            // {char *Path; ULONG PathLength (with the NUL); HANDLE Event}, each in a pointer-sized slot.
            nint path = Marshal.StringToHGlobalAnsi(name);
            // The length counts UTF-8 bytes plus the terminator, so "data" gives 5.
            nint[] fields = { path, Encoding.UTF8.GetByteCount(name) + 1, evt };
            // Each field is written as a long and cut to the pointer size, so the record is 24
            // bytes on 64-bit and 12 on 32-bit; the reply is a pointer-sized context, or null on
            // failure.
            byte[] context = Control(0x805, fields.SelectMany(f => BitConverter.GetBytes((long)f).Take(IntPtr.Size)).ToArray(), IntPtr.Size);
            Marshal.FreeHGlobal(path);
            return context;
        }

        internal void RemoveWatch(byte[] context) => Control(0x806, context, 0);

        private byte[] Control(uint function, byte[] input, int outputSize)
        {
            byte[] output = new byte[outputSize];
            if (!Kernel32.DeviceIoControl(Handle, Code(function), input, input.Length, output, outputSize, out int returned, 0))
                return null;
            // The output is trimmed to the bytes actually returned, so callers can check the reply
            // length.
            Array.Resize(ref output, Math.Min(returned, outputSize));
            return output;
        }

        /// <summary>
        /// CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        private static uint Code(uint function) => (0x22u << 16) | (function << 2);

        /// <summary>
        /// Joins the strings with NULs and adds a final NUL, so Encode("a") gives "a\0".
        /// </summary>
        private static byte[] Encode(params string[] strings) => Encoding.UTF8.GetBytes(string.Join("\0", strings) + "\0");
    }
}
