using System;
using System.Runtime.InteropServices;
using System.Text;

namespace XenIfaceLib
{
    /// <summary>
    /// One store interface device. Key names are relative to the VM's home unless they begin with
    /// "/". No call throws for a missing key or a closed device: a failed read gives null and a
    /// failed list an empty array.
    /// </summary>
    public class XenIfaceDevice
    {
        /// <summary>
        /// Output size for one value, the store's largest payload.
        /// </summary>
        private const int MaxValue = 4096;

        public string Path { get; private set; }

        internal nint Handle { get; private set; } = Kernel32.InvalidHandleValue;

        /// <summary>
        /// The registration that sends this device's removal to the recipient, else zero.
        /// </summary>
        internal nint Notify { get; set; }

        public XenIfaceDevice(string path)
        {
            Path = path;
        }

        internal bool Open()
        {
            Handle = Kernel32.CreateFile(Path, Kernel32.GenericRead | Kernel32.GenericWrite,
                Kernel32.FileShareRead | Kernel32.FileShareWrite, 0, Kernel32.OpenExisting, 0, 0);
            return Handle != Kernel32.InvalidHandleValue;
        }

        internal void Close()
        {
            if (Notify != 0)
                User32.UnregisterDeviceNotification(Notify);
            Notify = 0;
            Kernel32.CloseHandle(Handle);
            Handle = Kernel32.InvalidHandleValue;
        }

        public string Read(string name)
        {
            byte[] value = Control(0x800, Encode(name), MaxValue);
            return value == null ? null : Encoding.UTF8.GetString(value).TrimEnd('\0');
        }

        public void Write(string name, string value)
        {
            Control(0x801, Encode(name, value, ""), 0);
        }

        public string[] List(string name)
        {
            byte[] names = Control(0x802, Encode(name), MaxValue);
            if (names == null)
                return new string[0];
            return Encoding.UTF8.GetString(names).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Remove(string name)
        {
            Control(0x803, Encode(name), 0);
        }

        /// <summary>
        /// The device takes messages under 256 characters, so longer ones are cut.
        /// </summary>
        public void Log(string message)
        {
            Control(0x84F, Encode(message.Length < 256 ? message : message.Substring(0, 255)), 0);
        }

        /// <summary>
        /// Counts the VM's suspends; a change means it was resumed. Zero when the call fails.
        /// </summary>
        public uint SuspendCount
        {
            get
            {
                byte[] count = Control(0x830, new byte[0], 4);
                return count == null || count.Length < 4 ? 0 : BitConverter.ToUInt32(count, 0);
            }
        }

        /// <summary>
        /// Adds a watch that signals evt; returns the device's context for it, or null.
        /// </summary>
        internal byte[] AddWatch(string name, nint evt)
        {
            nint path = Marshal.StringToHGlobalAnsi(name);
            try
            {
                Kernel32.WatchIn input = new Kernel32.WatchIn();
                input.Path = path;
                input.PathLength = (uint)Encoding.UTF8.GetByteCount(name) + 1;
                input.Event = evt;
                byte[] context = new byte[IntPtr.Size];
                if (!Kernel32.DeviceIoControl(Handle, Code(0x805), ref input, Marshal.SizeOf(input),
                        context, context.Length, out int returned, 0))
                    return null;
                return context;
            }
            finally
            {
                Marshal.FreeHGlobal(path);
            }
        }

        internal void RemoveWatch(byte[] context)
        {
            Control(0x806, context, 0);
        }

        /// <summary>
        /// Sends one METHOD_BUFFERED control code; returns the output, or null when it fails.
        /// </summary>
        private byte[] Control(uint function, byte[] input, int outputSize)
        {
            byte[] output = new byte[outputSize];
            if (!Kernel32.DeviceIoControl(Handle, Code(function), input, input.Length, output, outputSize, out int returned, 0))
                return null;
            Array.Resize(ref output, Math.Min(returned, outputSize));
            return output;
        }

        /// <summary>
        /// CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        private static uint Code(uint function)
        {
            return (0x22u << 16) | (function << 2);
        }

        /// <summary>
        /// Each string followed by a NUL.
        /// </summary>
        private static byte[] Encode(params string[] strings)
        {
            return Encoding.UTF8.GetBytes(string.Join("\0", strings) + "\0");
        }
    }
}
