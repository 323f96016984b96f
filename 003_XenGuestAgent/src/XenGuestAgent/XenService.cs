/*
 * Hosts the agent as a Windows service and binds it to a single interface device. The constructor
 * sets up a timestamped file log, registers a fixed set of features on one shared XenStore, wires
 * device, refresh and resume events, and starts clipboard handling. OnStart starts the XenStore
 * thread and device notification. The first XenIfaceDevice that is added becomes the device used
 * by both XenStore and the log; the features are then advertised and the refresher starts.
 * Removing that same device undoes these steps in reverse. Each refresh tick refreshes every
 * feature and kicks XenStore when RefreshAll reports true.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.VisualBasic.Logging;

using XenIfaceLib;
using XenGuestLib;

namespace XenGuestAgent
{
    /// <summary>
    /// Appends to a daily file under CommonApplicationData, in a Manufacturer\XenGuestLibLogName
    /// folder, with base name "xenguestagent." plus Version; each line is also sent to Device when
    /// one is set.
    /// </summary>
    internal class TimeDateTraceListener : FileLogTraceListener
    {
        public XenIfaceDevice Device
        {
            get;
            set;
        }

        public TimeDateTraceListener(string name)
            : base(name)
        {
            this.Append = true;
            this.AutoFlush = true;
            // Caps each file at 1 MiB (1,048,576 bytes).
            this.MaxFileSize = 1024 * 1024 * 1;
            this.LogFileCreationSchedule = LogFileCreationScheduleOption.Daily;
            this.Location = LogFileLocation.Custom;
            string folderPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), XenTools.XenVersions.Manufacturer, XenTools.XenVersions.XenGuestLibLogName);
            string fileName = "xenguestagent." + XenTools.XenVersions.Version;
            // CreateDirectory does nothing if the folder already exists, so the constructor also
            // works after the first run.
            Directory.CreateDirectory(folderPath);
            this.CustomLocation = folderPath;
            this.BaseFileName = fileName;
        }

        public override void WriteLine(Object o)
        {
            if (o == null)
            {
                // A null object writes this text instead of throwing.
                WriteLine("object == null");
                return;
            }

            WriteLine(o.ToString());
        }

        public override void WriteLine(String message)
        {
            try
            {
                // The device gets the bare message and the file gets it with a local timestamp; an
                // exception from Device.Log also skips the file write.
                if (Device != null)
                    Device.Log(message);
                base.WriteLine(DateTime.Now.ToString() + " : " + message);
            }
            catch {
            }
        }
    };

    internal class XenService : ServiceBaseEx
    {
        public static int Main(String[] args)
        {
            Run(new XenService());
            return 0;
        }

        readonly Refresher refresher = new Refresher();

        readonly XenStore xenstore = new XenStore();
        readonly XenIfaceDeviceList devices = new XenIfaceDeviceList();
        /// <summary>
        /// Created in the constructor, so it runs before OnStart.
        /// </summary>
        readonly ClipboardManager Clipboard;

        readonly TimeDateTraceListener logger;

        /// <summary>
        /// Writes to the trace and to the service event log. It is used when the file logger itself
        /// could not be created, so that the failure still leaves a record.
        /// </summary>
        void WriteEventLog(string str)
        {
            try
            {
                Trace.WriteLine(str);
                EventLog.WriteEntry(str);
            }
            catch {
                ;
            }
        }

        public XenService()
        {
            try {
                // If this fails, logger stays null, and the device handlers skip it.
                logger = new TimeDateTraceListener("guest");
                Trace.Listeners.Add(logger);
                Trace.WriteLine("XenGuestAgent logging initialized");
            }
            catch (Exception e) {
                WriteEventLog("Failed to create management agent debug log : " + e.ToString());
            }

            // Undone by RemoveWerDumps in OnStop.
            WerDumpsConfig.ConfigureWerDumps();

            ServiceName = XenTools.XenVersions.XenService;
            CanStop = true;
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            AutoLog = true;

            devices.OpenDevice = true;
            devices.DeviceAdded +=
                new EventHandler<DeviceChangeEventArgs>(OnDeviceAdded);
            devices.DeviceRemoved +=
                new EventHandler<DeviceChangeEventArgs>(OnDeviceRemoved);

            refresher.OnRefresh +=
                new Refresher.RefreshCallback(OnRefresh);

            xenstore.Resumed +=
                new EventHandler(OnResumed);

            // Every feature shares the same XenStore instance, which is bound to a device only
            // after OnDeviceAdded runs.
            Feature.Add(new FeaturePVInfo(xenstore));
            Feature.Add(new FeaturePing(xenstore));
            Feature.Add(new FeatureCheckForUpdates(xenstore));
            Feature.Add(new FeatureBugtool(xenstore));
            Feature.Add(new FeatureGC(xenstore));
            Feature.Add(new FeatureUpdateTime(xenstore));
            Feature.Add(new FeatureSetComputerName(xenstore));
            Feature.Add(new FeatureDomainJoin(xenstore));
            Feature.Add(new FeatureTerminalServices(xenstore));
            Feature.Add(new FeatureTerminalServicesReset(xenstore));
            Feature.Add(new FeatureRebootRequired(xenstore));
            Feature.Add(new FeatureXenAppSessionInfo(xenstore));
            Feature.Add(new FeatureStaticIpVif(xenstore));
            Feature.Add(new FeatureStaticIpSriov(xenstore));
            Feature.Add(new FeatureMemoryInfo(xenstore));
            Feature.Add(new FeatureVolumeInfo(xenstore));
            Feature.Add(new FeatureVifInfo(xenstore));
            Feature.Add(new FeatureSriovInfo(xenstore));
            Feature.Add(new FeatureXSBatchCmd(xenstore));
            Feature.Add(new FeatureConfigureCrashdumps(xenstore));
            Feature.Add(new FeatureObrotroInfo(xenstore));

            Clipboard = new ClipboardManager(xenstore);
            Clipboard.Run();
        }

        // Invoked by the SCM when the service starts
        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("OnStart(...)");
            base.OnStart(args);

            // Each tool is given up to 5 seconds, so these two calls can delay startup by about 10
            // seconds.
            RunProcess("wmiadap", "/f", "Refresh WMI ADAP");
            RunProcess("diskperf", "-y", "Enable disk perf counters");

            // Commence module requests.
            xenstore.StartThread();
            // The XenStore thread is started before device notifications are registered and
            // existing devices are enumerated.
            devices.Register(ServiceHandle, true);

            devices.Enumerate();
        }

        // Invoked by the SCM when the service stops
        protected override void OnStop()
        {
            Trace.WriteLine("OnStop()");
            // The refresher is stopped first, so no refresh callback is still running while
            // devices are released and the XenStore thread stops.
            refresher.Stop();
            devices.Unregister();
            devices.Cleanup();

            xenstore.StopThread();

            WerDumpsConfig.RemoveWerDumps();

            base.OnStop();
        }

        // Invoked by the SCM when the machine is shutting down.
        protected override void OnShutdown()
        {
            Trace.WriteLine("OnShutdown()");
            refresher.Stop();
            devices.Unregister();
            devices.Cleanup();

            xenstore.StopThread();

            base.OnShutdown();
        }

        protected override void OnDeviceEvent(Int32 wParam, IntPtr lParam)
        {
            devices.DeviceEvent((UInt32)wParam, lParam);
        }

        private void OnDeviceAdded(object sender, DeviceChangeEventArgs args)
        {
            try
            {
                // The device will be an XenIfaceDevice.
                XenIfaceDevice xifd = args.Device as XenIfaceDevice;
                if (xifd == null)
                    return;

                Trace.WriteLine("OnDeviceAdded(" + xifd.Path + ")");

                // Only the first device is bound; any later device is ignored while one is bound.
                if (xenstore.Device != null)
                    return;

                // logger is null when the listener failed to be created in the constructor.
                if (logger != null)
                    logger.Device = xifd;
                xenstore.Device = xifd;

                // Advertise how we want to communicate
                Feature.Advertise();

                // Send off what we have
                refresher.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        private void OnDeviceRemoved(object sender, DeviceChangeEventArgs args)
        {
            try
            {
                // The device will be an XenIfaceDevice.
                XenIfaceDevice xifd = args.Device as XenIfaceDevice;
                if (xifd == null)
                    return;

                Trace.WriteLine("OnDeviceRemoved(" + xifd.Path + ")");

                // Reference comparison: only removal of the bound device tears the binding down.
                if (xenstore.Device != xifd)
                    return;

                // Stop sending information
                refresher.Stop();

                Feature.Unadvertise();

                if (logger != null)
                    logger.Device = null;
                xenstore.Device = null;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        private void OnRefresh()
        {
            try
            {
                // The XenStore kick happens only when RefreshAll returns true.
                if (Feature.RefreshAll(false))
                    xenstore.Kick(false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        private void OnResumed(object sender, EventArgs args)
        {
            try
            {
                Trace.WriteLine("OnResumed()");

                // Re-advertise how we want to communicate.
                Feature.Advertise();

                // Send off what we have.
                refresher.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Starts the tool directly (no shell, no window) and waits up to 5000 ms for it. A tool
        /// that is still running after that keeps running after the Process object is disposed. A
        /// start failure is logged using the given description.
        /// </summary>
        void RunProcess(String name, String args, String comment)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = name;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();

                    // Wait up to 5000ms for the process to exit
                    process.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Process: unable to " + comment);
                Trace.WriteLine(e.ToString());
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Trace.WriteLine("OnPowerEvent(" + powerStatus.ToString() + ")");
            // Returns true to accept the power event; the event is only logged.
            return true;
        }

        protected override void OnSessionChange(SessionChangeReason reason, int session)
        {   
            Trace.WriteLine("OnSessionChange(" + reason.ToString() + ", " + session.ToString() + ")");
            // The session id is cast from int to uint for the clipboard manager.
            Clipboard.HandleSessionChange(reason, (uint)session);
        }
    }
}
