using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using XenGuestLib;
using Xunit;

namespace XenTools.Tests
{
    /// <summary>
    /// The store and the feature base, and each reporting feature's keys after a refresh.
    /// </summary>
    [Collection("guest")]
    public class FeatureTests
    {
        readonly GuestFixture guest;

        public FeatureTests(GuestFixture guest)
        {
            this.guest = guest;
        }

        string Read(string name)
        {
            return guest.Store.Read(name);
        }

        [Fact]
        public void PVInfoReportsTheVersionAndNames()
        {
            Feature.RefreshAll(true);
            Assert.Equal("1", Read("attr/PVAddons/Installed"));
            Assert.Equal("9.3.1.80", string.Join(".", new[] { "Major", "Minor", "Micro", "Build" }.Select(p => Read("attr/PVAddons/" + p + "Version"))));
            Assert.Equal(Environment.MachineName, Read("data/host_name"));
            Assert.Equal(new ComputerInfo().OSFullName, Read("data/os_name"));
        }

        [Fact]
        public void MemoryInfoReportsKiB()
        {
            Feature.RefreshAll(true);
            Assert.Equal((new ComputerInfo().TotalPhysicalMemory / 1024).ToString(), Read("data/meminfo_total"));
            Assert.InRange(ulong.Parse(Read("data/meminfo_free")), 1UL, new ComputerInfo().TotalPhysicalMemory / 1024);
        }

        [Fact]
        public void VolumeInfoReportsFixedDrivesAndRemovesStaleOnes()
        {
            guest.Store.Write("data/volumes/99/name", "gone");
            Feature.RefreshAll(false);
            DriveInfo drive = DriveInfo.GetDrives().First(d => d.DriveType == DriveType.Fixed && d.IsReady);
            Assert.Equal(drive.Name, Read("data/volumes/0/name"));
            Assert.Equal(drive.TotalSize.ToString(), Read("data/volumes/0/size"));
            Assert.Equal(drive.DriveFormat, Read("data/volumes/0/filesystem"));
            Assert.Null(Read("data/volumes/99"));
        }

        [Fact]
        public void VifAndSriovInfoReportTheAddressOfTheNicWithTheirMac()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6 &&
                n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
            string address = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            guest.Store.Write("device/vif/0/mac", mac);
            guest.Store.Write("xenserver/device/net-sriov-vf/0/mac", mac);
            Feature.RefreshAll(false);
            Assert.Equal(address, Read("attr/vif/0/ipv4/0"));
            Assert.Equal(address, Read("xenserver/attr/net-sriov-vf/0/ipv4/0"));
        }

        [Fact]
        public void RegistryBackedFeaturesFollowTheirValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Ica\Session\CtxSessions"))
            {
                key.SetValue("a", 1);
                key.SetValue("b", 2);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\VirtualDesktopAgent"))
            {
                key.SetValue("ListOfDDCs", "ddc");
                key.SetValue("ProductInstalled", 7);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GalviTo\XenTools\InstallAgent"))
                key.SetValue("InstallStatus", "NeedsReboot");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
                key.SetValue("fDenyTSConnections", 0);
            try
            {
                Feature.RefreshAll(false);
                Assert.Equal(new[] { "2", "1", "7", "1", "1" }, new[] { "xenapp_session_count", "xd/present", "xd/product_installed", "reboot_required", "ts" }.Select(k => Read("data/" + k)));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro");
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GalviTo");
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            }
            guest.Store.Write("data/ts", "wrong");
            Feature.RefreshAll(false);
            Assert.Equal(new[] { "0", "0", "0", "0" }, new[] { "xenapp_session_count", "xd/present", "reboot_required", "ts" }.Select(k => Read("data/" + k)));
        }

        [Fact]
        public void RefreshAllIsTrueAfterAChangeAndFalseWhenNothingChanged()
        {
            // Other processes may move a volume's free space between two refreshes.
            Assert.Contains(false, Enumerable.Range(0, 5).Select(i => Feature.RefreshAll(false)));
            guest.Store.Remove("data/ts");
            Assert.True(Feature.RefreshAll(false));
        }

        [Fact]
        public void KickWritesOnlyWhenForcedOrAfterAWrite()
        {
            guest.Store.Kick(false);
            guest.Store.Remove("data/updated");
            guest.Store.Kick(false);
            Assert.Null(Read("data/updated"));
            guest.Store.Kick(true);
            Assert.Equal("1", Read("data/updated"));
            int count = int.Parse(Read("data/update_cnt"));
            guest.Store.Write("data/x", "1");
            guest.Store.Kick(false);
            Assert.Equal(count + 1, int.Parse(Read("data/update_cnt")));
        }

        [Fact]
        public void AdvertiseWritesAndUnadvertiseRemovesTheAdverts()
        {
            Feature.Unadvertise();
            Assert.Null(Read("control/feature-ts2"));
            Feature.Advertise();
            Assert.Equal("1", Read("control/feature-ts2"));
        }

        class Requested : Feature
        {
            public int Count;

            public Requested(XenStore store)
                : base(store, null, "control/test")
            {
            }

            protected override void OnRequest()
            {
                Count++;
            }
        }

        [Fact]
        public void AControlWatchReachesItsFeatureOnlyWhileTheKeyExists()
        {
            Requested feature = new Requested(guest.Store);
            Thread.Sleep(1500);
            guest.Store.Write("control/test", "1");
            Assert.True(GuestFixture.WaitFor(() => feature.Count == 1));
            guest.Store.Remove("control/test");
            Thread.Sleep(1500);
            Assert.Equal(1, feature.Count);
        }

        [Fact]
        public void ResumedIsRaisedWhenTheSuspendCountChanges()
        {
            ManualResetEvent resumed = new ManualResetEvent(false);
            guest.Store.Resumed += (sender, args) => resumed.Set();
            File.WriteAllText(Path.Combine(guest.Dir, "suspend"), (guest.Store.Device.SuspendCount + 1).ToString());
            Assert.True(resumed.WaitOne(5000));
        }
    }
}
