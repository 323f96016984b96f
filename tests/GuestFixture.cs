using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using XenGuestLib;
using XenIfaceLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XenTools.Tests
{
    /// <summary>
    /// The features added to one store as XenService adds them, on a stand-in device in a
    /// temporary directory, with the store's thread running and the adverts written.
    /// </summary>
    public class GuestFixture : IDisposable
    {
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly XenStore Store = new XenStore();

        public GuestFixture()
        {
            Environment.SetEnvironmentVariable("XENIFACE_STUB_DIR", Dir);
            XenIfaceDeviceList devices = new XenIfaceDeviceList { OpenDevice = true };
            devices.Enumerate();
            Store.Device = (XenIfaceDevice)devices.First;
            Feature.Add(new FeaturePVInfo(Store));
            Feature.Add(new FeatureTerminalServicesReset(Store));
            Feature.Add(new FeatureRebootRequired(Store));
            Feature.Add(new FeatureXenAppSessionInfo(Store));
            Feature.Add(new FeatureMemoryInfo(Store));
            Feature.Add(new FeatureVolumeInfo(Store));
            Feature.Add(new FeatureVifInfo(Store));
            Feature.Add(new FeatureSriovInfo(Store));
            Feature.Add(new FeatureObrotroInfo(Store));
            Store.StartThread();
            Feature.Advertise();
        }

        public void Dispose()
        {
            Store.StopThread();
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    [CollectionDefinition("guest")]
    public class GuestCollection : ICollectionFixture<GuestFixture>
    {
    }
}
