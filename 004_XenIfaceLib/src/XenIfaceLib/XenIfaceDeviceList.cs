/*
 * Tracks the present devices of one interface class, keyed by path. Enumerate adds the devices
 * that exist now. Register asks Windows to send class arrivals, and query-remove or remove-pending
 * events for each open device, to a window or service handle. DeviceEvent then adds or drops
 * devices as those messages arrive, and raises DeviceAdded or DeviceRemoved outside the list lock.
 * Cleanup and Dispose close every device and empty the list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace XenIfaceLib
{
    /// <summary>
    /// The present store interface devices, kept current by the device events.
    /// </summary>
    public class XenIfaceDeviceList : IDisposable
    {
        private static Guid InterfaceGuid = new Guid("b2cfb085-aa5e-47e1-8bf7-9793f3154565");

        private readonly List<XenIfaceDevice> devices = new List<XenIfaceDevice>();
        private nint recipient;
        private uint recipientFlags;
        private nint notify;

        /// <summary>
        /// When false, devices are listed without being opened, so their Handle stays invalid and
        /// no removal notification is registered for them.
        /// </summary>
        public bool OpenDevice { get; set; }

        public object First
        {
            // Returns null when the list is empty.
            get { lock (devices) return devices.Count > 0 ? devices[0] : null; }
        }

        public event EventHandler<DeviceChangeEventArgs> DeviceAdded;
        public event EventHandler<DeviceChangeEventArgs> DeviceRemoved;

        public void Enumerate()
        {
            nint set = SetupApi.SetupDiGetClassDevs(ref InterfaceGuid, 0, 0, SetupApi.DigcfPresent | SetupApi.DigcfDeviceInterface);
            SetupApi.SpDeviceInterfaceData data = new SetupApi.SpDeviceInterfaceData();
            data.Size = (uint)Marshal.SizeOf(data);
            // The loop ends at the first index SetupDiEnumDeviceInterfaces reports no item for.
            for (uint i = 0; SetupApi.SetupDiEnumDeviceInterfaces(set, 0, ref InterfaceGuid, i, ref data); i++)
            {
                SetupApi.SpDeviceInterfaceDetailData detail = new SetupApi.SpDeviceInterfaceDetailData();
                // cbSize must be the fixed header size of the detail structure, not its marshalled
                // size: 8 on 64-bit, and on 32-bit 4 plus one character, for example 6 with 2-byte
                // characters.
                detail.Size = IntPtr.Size == 8 ? 8u : (uint)(4 + Marshal.SystemDefaultCharSize);
                // Interfaces whose detail cannot be read are skipped.
                if (SetupApi.SetupDiGetDeviceInterfaceDetail(set, ref data, ref detail, (uint)Marshal.SizeOf(detail), 0, 0))
                    Add(detail.DevicePath);
            }
            SetupApi.SetupDiDestroyDeviceInfoList(set);
        }

        /// <summary>
        /// Has the class's arrivals and each open device's removal sent to the handle.
        /// </summary>
        public void Register(nint handle, bool isService)
        {
            // Stored for RegisterNotification, which Add also calls for devices that arrive later.
            recipient = handle;
            recipientFlags = isService ? User32.DeviceNotifyServiceHandle : User32.DeviceNotifyWindowHandle;
            User32.DevBroadcastDevInterface filter = new User32.DevBroadcastDevInterface();
            filter.Size = (uint)Marshal.SizeOf(filter);
            filter.DeviceType = User32.DbtDevTypeDeviceInterface;
            filter.ClassGuid = InterfaceGuid;
            // notify must be set before the loop below, because RegisterHandle does nothing while
            // notify is 0.
            notify = RegisterNotification(filter);
            lock (devices)
                devices.ForEach(RegisterHandle);
        }

        public void Unregister()
        {
            // Only the class registration is removed here; each device's own registration is
            // removed when that device is closed.
            if (notify != 0)
                User32.UnregisterDeviceNotification(notify);
            notify = 0;
        }

        /// <summary>
        /// Handles a WM_DEVICECHANGE or service device event.
        /// </summary>
        public void DeviceEvent(uint wParam, IntPtr lParam)
        {
            uint type = Marshal.PtrToStructure<User32.DevBroadcastHeader>(lParam).DeviceType;
            if (wParam == User32.DbtDeviceArrival && type == User32.DbtDevTypeDeviceInterface)
            {
                // Reads the device path from the interface broadcast's Name field, then adds it as
                // on enumeration.
                Add(Marshal.PtrToStringAuto(lParam + (int)Marshal.OffsetOf<User32.DevBroadcastDevInterfaceA>("Name")));
                return;
            }
            // Only query-remove and remove-pending messages on a handle go on; removal-complete
            // and other messages are ignored.
            if ((wParam != User32.DbtDeviceQueryRemove && wParam != User32.DbtDeviceRemovePending) || type != User32.DbtDevTypeHandle)
                return;

            nint handle = Marshal.PtrToStructure<User32.DevBroadcastHandle>(lParam).Handle;
            XenIfaceDevice device;
            lock (devices)
                device = devices.Find(d => d.Handle == handle);
            if (device == null)
                return;
            // Raised while the device is still listed and open, so handlers can still use it.
            DeviceRemoved?.Invoke(this, new DeviceChangeEventArgs(device));
            lock (devices)
                devices.Remove(device);
            device.Close();
        }

        public void Cleanup()
        {
            lock (devices)
            {
                devices.ForEach(d => d.Close());
                devices.Clear();
            }
        }

        public void Dispose()
        {
            Unregister();
            Cleanup();
        }

        private void Add(string path)
        {
            XenIfaceDevice device = new XenIfaceDevice(path);
            lock (devices)
            {
                // A path already in the list is not added again, and with OpenDevice a device that
                // fails to open is dropped without any event.
                if (devices.Exists(d => d.Path == path) || (OpenDevice && !device.Open()))
                    return;
                devices.Add(device);
                RegisterHandle(device);
            }
            // Raised after the lock is released, so a handler can call back into the list.
            DeviceAdded?.Invoke(this, new DeviceChangeEventArgs(device));
        }

        private void RegisterHandle(XenIfaceDevice device)
        {
            // Skips registration before Register has run, or for an unopened device; Register
            // catches up on the devices listed by then.
            if (notify == 0 || device.Handle == Kernel32.InvalidHandleValue)
                return;
            User32.DevBroadcastHandle filter = new User32.DevBroadcastHandle();
            filter.Size = (uint)Marshal.SizeOf(filter);
            filter.DeviceType = User32.DbtDevTypeHandle;
            filter.Handle = device.Handle;
            device.Notify = RegisterNotification(filter);
        }

        private nint RegisterNotification<T>(T filter)
        {
            // The filter is copied into unmanaged memory for the call, and that memory is freed as
            // soon as the call returns.
            nint buffer = Marshal.AllocHGlobal(Marshal.SizeOf(filter));
            Marshal.StructureToPtr(filter, buffer, false);
            nint registration = User32.RegisterDeviceNotification(recipient, buffer, recipientFlags);
            Marshal.FreeHGlobal(buffer);
            return registration;
        }
    }

    /// <summary>
    /// Carries the device that arrived or is being removed.
    /// </summary>
    public class DeviceChangeEventArgs : EventArgs
    {
        public object Device { get; private set; }

        public DeviceChangeEventArgs(object device) => Device = device;
    }
}
