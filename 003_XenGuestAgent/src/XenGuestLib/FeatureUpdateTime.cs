using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace XenGuestLib
{
    /// <summary>
    /// Sets the time from the hypervisor's clock on attach and resume.
    /// </summary>
    public class FeatureUpdateTime : Feature
    {
        public FeatureUpdateTime(XenStore store)
            : base(store)
        {
        }

        protected override void OnAdvertise()
        {
            DateTime? clock = Store.Device?.WallClock;
            if (clock == null)
                return;
            DateTime t = clock.Value;
            // The order matches the native SYSTEMTIME fields: year, month, day of week, day, hour,
            // minute, second, milliseconds.
            ushort[] time = Array.ConvertAll(new[] { t.Year, t.Month, (int)t.DayOfWeek, t.Day, t.Hour, t.Minute, t.Second, t.Millisecond }, v => (ushort)v);
            // A Local clock is set as local time; any other kind is set as UTC.
            if (t.Kind == DateTimeKind.Local ? Kernel32.SetLocalTime(time) : Kernel32.SetSystemTime(time))
                Trace.WriteLine("Time set from the hypervisor's clock: " + t.ToString("o"));
            else
                Trace.WriteLine("Unable to set the time: Win32 error " + Marshal.GetLastWin32Error());
        }
    }
}
