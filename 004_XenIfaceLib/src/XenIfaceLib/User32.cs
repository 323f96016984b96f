/*
 * Declares user32 device-notification calls, message codes and DEV_BROADCAST layouts. A recipient
 * registers with RegisterDeviceNotification, passing a filter struct and a flag that says whether
 * Recipient is a window handle or a service status handle. WM_DEVICECHANGE events then carry a
 * pointer to a broadcast struct whose common header is read first, so DeviceType can pick the full
 * layout. The handle returned by registration is what UnregisterDeviceNotification later takes.
 */
using System;
using System.Runtime.InteropServices;

namespace XenIfaceLib
{
    internal static class User32
    {
        internal const uint WmDeviceChange = 0x00000219;
        internal const uint DeviceNotifyWindowHandle = 0x00000000;
        internal const uint DeviceNotifyServiceHandle = 0x00000001;
        internal const uint DbtDevTypeDeviceInterface = 5;
        internal const uint DbtDevTypeHandle = 6;
        internal const uint DbtDeviceArrival = 0x8000;
        /// <summary>
        /// For handle-type registrations this event asks whether the device may be removed, and an
        /// open handle to it can hold up removal until it is closed.
        /// </summary>
        internal const uint DbtDeviceQueryRemove = 0x8001;
        internal const uint DbtDeviceQueryRemoveFailed = 0x8002;
        internal const uint DbtDeviceRemovePending = 0x8003;

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern nint RegisterDeviceNotification(nint Recipient, nint NotificationFilter, uint Flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern uint UnregisterDeviceNotification(nint hHandle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct DevBroadcastDevInterface
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct DevBroadcastDevInterfaceA
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            public Guid ClassGuid;
            public ushort Name; // First char of name
        }

        internal struct DevBroadcastHandle
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            public nint Handle;
            public nint Notify;
            public Guid EventGuid;
            /// <summary>
            /// Byte offset of a name within the data area, or -1 (all bits set, as this field is
            /// unsigned) when there is none.
            /// </summary>
            public uint NameOffset;
            public byte Data0;
            public byte Data1;
        }

        internal struct DevBroadcastHeader
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
        }
    }
}
