/*
 * Declares the SetupAPI calls and structures used to find interfaces of one device class.
 * SetupDiGetClassDevs builds a list, SetupDiEnumDeviceInterfaces is called with memberIndex 0, 1,
 * 2… until it returns false, SetupDiGetDeviceInterfaceDetail turns each entry into a device path,
 * and SetupDiDestroyDeviceInfoList frees the list.
 */
using System;
using System.Runtime.InteropServices;

namespace XenIfaceLib
{
    internal static class SetupApi
    {
        /// <summary>
        /// Combined as DIGCF_PRESENT | DIGCF_DEVICEINTERFACE (0x12), the list holds interfaces
        /// rather than devices, limited to devices currently present.
        /// </summary>
        internal const uint DigcfPresent = 0x00000002;
        internal const uint DigcfDeviceInterface = 0x00000010;

        internal struct SpDeviceInterfaceData
        {
            internal uint Size;
            internal Guid InterfaceClassGuid;
            internal uint Flags;
            internal nuint Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SpDeviceInterfaceDetailData
        {
            /// <summary>
            /// Must hold the size of the native fixed header, not of this 256-character struct; the
            /// API rejects other values with an invalid-user-buffer error.
            /// </summary>
            internal uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        internal static extern nint SetupDiGetClassDevs(
            ref Guid ClassGuid,
            nint Enumerator,
            nint hwndParent,
            uint Flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
             nint hDevInfo,
             nint devInfo,
             ref Guid interfaceClassGuid,
             uint memberIndex,
             ref SpDeviceInterfaceData deviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            nint hDevInfo,
            ref SpDeviceInterfaceData deviceInterfaceData,
            ref SpDeviceInterfaceDetailData deviceInterfaceDetailData,
            uint deviceInterfaceDetailDataSize,
            nint requiredSize,
            nint deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);
    }
}
