/*
 * Wraps ServiceBase so device events reach a virtual OnDeviceEvent, which ServiceBase itself does
 * not offer. OnStart registers OnControl as the service's control handler in place of
 * ServiceBase's own handler. OnControl passes every other control to ServiceBase's non-public
 * callback, found by reflection, so starting, stopping and session changes still flow through the
 * usual overrides. OnSessionChange is split into reason and session id for subclasses.
 */
using System;
using System.Reflection;
using System.ServiceProcess;

namespace XenGuestLib
{
    /// <summary>
    /// A service whose own control handler passes device events to OnDeviceEvent and the other
    /// controls to ServiceBase's handler.
    /// </summary>
    public class ServiceBaseEx : ServiceBase
    {
        private const int ServiceControlDeviceEvent = 0x0B;
        private const int ErrorCallNotImplemented = 120;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as the
        /// service runs.
        /// </summary>
        private Advapi32.HandlerEx handler;
        private Advapi32.HandlerEx baseHandler;

        protected override void OnStart(string[] args)
        {
            // If the non-public method is not found, baseHandler stays null, and every control
            // except device events is answered with ErrorCallNotImplemented.
            MethodInfo method = typeof(ServiceBase).GetMethod("ServiceCommandCallbackEx", BindingFlags.Instance | BindingFlags.NonPublic);
            if (method != null)
                baseHandler = (Advapi32.HandlerEx)Delegate.CreateDelegate(typeof(Advapi32.HandlerEx), this, method, false);
            handler = OnControl;
            Advapi32.RegisterServiceCtrlHandlerEx(ServiceName, handler, 0);
        }

        protected virtual void OnDeviceEvent(Int32 wParam, IntPtr lParam)
        {
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription) => OnSessionChange(changeDescription.Reason, changeDescription.SessionId);

        protected virtual void OnSessionChange(SessionChangeReason reason, int session)
        {
        }

        private int OnControl(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            if (control != ServiceControlDeviceEvent)
                return baseHandler?.Invoke(control, eventType, eventData, context) ?? ErrorCallNotImplemented;
            OnDeviceEvent(eventType, eventData);
            return 0;
        }
    }
}
