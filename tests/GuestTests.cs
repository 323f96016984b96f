/*
 * Holds xUnit tests for the agent's features and the running service. The tests run against a
 * device opened on a temporary directory, with stub programs placed first on the PATH. GuestTests
 * drives the features in-process through a shared XenStore, by writing control keys and waiting
 * for the answer keys or for files in the directory's host folder. AgentTests starts
 * XenGuestAgent.exe under mono-service and checks what it publishes to the device and does over
 * its pipe and on signals.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using XenGuestLib;
using XenIfaceLib;
using Xunit;

namespace XenTools.Tests
{
    public class Guest : IDisposable
    {
        public readonly string Dir = Wait.NewDirectory();
        public readonly XenStore Store = new XenStore();

        public Guest()
        {
            // Uses ":" as the separator, since the tests run under Mono on a Unix-like system.
            Environment.SetEnvironmentVariable("PATH", Wait.StubPrograms + ":" + Environment.GetEnvironmentVariable("PATH"));
            Store.Device = Wait.OpenDevice(Dir);
            // Builds every Feature subclass in Feature's assembly, passing the shared store, and
            // hands each one to Feature.Add.
            foreach (Type feature in typeof(Feature).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Feature))))
                Feature.Add((Feature)Activator.CreateInstance(feature, Store));
            // The watch thread is started before Advertise, so requests written afterwards are
            // seen.
            Store.StartThread();
            Feature.Advertise();
        }

        public void Dispose()
        {
            Store.StopThread();
            Directory.Delete(Dir, true);
        }
    }

    public class GuestTests : IClassFixture<Guest>
    {
        const string Machine = @"HKEY_LOCAL_MACHINE\";
        const string TerminalServer = Machine + @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        readonly XenStore store;
        readonly string dir;

        public GuestTests(Guest guest)
        {
            store = guest.Store;
            dir = guest.Dir;
        }

        string[] Read(string prefix, params string[] names) => names.Select(n => store.Read(prefix + n)).ToArray();

        /// <summary>
        /// Reads the file of that name in the directory's host folder, which the stub programs
        /// write.
        /// </summary>
        string Host(string name) => File.ReadAllText(Path.Combine(dir, "host", name));

        void Request(string name, string value, string answer, string answerValue)
        {
            store.Write(name, value);
            // An answerValue of null waits for the answer key to be removed.
            Assert.True(Wait.For(() => store.Read(answer) == answerValue));
        }

        /// <summary>
        /// Picks the first interface that has a six-byte MAC and an IPv4 unicast address.
        /// </summary>
        internal static readonly NetworkInterface Nic = NetworkInterface.GetAllNetworkInterfaces().First(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6 &&
            n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));

        /// <summary>
        /// Lower-case hex pairs joined by colons; bytes 0x0A and 0xFF give "0a:ff".
        /// </summary>
        internal static readonly string Mac = string.Join(":", Nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));

        [Fact]
        public void RegistryBackedFeaturesFollowTheirValuesAndOnlyAChangeIsKicked()
        {
            Registry.SetValue(Machine + @"SOFTWARE\Obrotro\Ica\Session\CtxSessions", "a", 1);
            Registry.SetValue(Machine + @"SOFTWARE\Obrotro\VirtualDesktopAgent", "ListOfDDCs", "ddc");
            Registry.SetValue(Machine + @"SOFTWARE\Obrotro\VirtualDesktopAgent", "ProductInstalled", 7);
            Registry.SetValue(Machine + @"SOFTWARE\GalviTo\XenTools\InstallAgent", "InstallStatus", "NeedsReboot");
            Registry.SetValue(TerminalServer, "fDenyTSConnections", 0);
            Feature.RefreshAll(false);
            // With the vendor keys present and fDenyTSConnections 0, every reported value is "1"
            // except product_installed, which echoes 7.
            Assert.Equal(new[] { "1", "1", "7", "1", "1" }, Read("data/", "xenapp_session_count", "xd/present", "xd/product_installed", "reboot_required", "ts"));

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GalviTo");
            Registry.SetValue(TerminalServer, "fDenyTSConnections", 1);
            // A forced kick followed by removing data/updated leaves nothing written since, so the
            // unforced kick must write nothing.
            store.Kick(true);
            store.Remove("data/updated");
            store.Kick(false);
            Assert.Null(store.Read("data/updated"));
            int count = int.Parse(store.Read("data/update_cnt"));
            // RefreshAll returns true here because the deleted keys changed the values, so the
            // next Kick(false) writes updated "1" and the counter plus one.
            Assert.True(Feature.RefreshAll(false));
            store.Kick(false);
            Assert.Equal(new[] { "0", "0", "0", "0", "1", (count + 1).ToString() },
                Read("data/", "xenapp_session_count", "xd/present", "reboot_required", "ts", "updated", "update_cnt"));
            // Other processes may move a volume's free space between two refreshes.
            Assert.Contains(false, Enumerable.Range(0, 5).Select(i => Feature.RefreshAll(false)));
        }

        [Fact]
        public void SetComputerNameAnswersEachOutcomeOnce()
        {
            // Three cases: an empty name fails, the current name leaves nothing to change, and a
            // new name succeeds but needs a reboot.
            foreach (var (name, state) in new[] { ("", "Failed"), (Environment.MachineName, "NoChange"), ("guest-new", "SucceededNeedsReboot") })
            {
                store.Write("control/setcomputername/name", name);
                // Each request waits until the action key has been removed, which marks the
                // request as handled.
                Request("control/setcomputername/action", "set", "control/setcomputername/action", null);
                Assert.Equal(state, store.Read("control/setcomputername/state"));
            }
            // The request's removal fires its watch again, which must not act without the key.
            Thread.Sleep(1500);
            Assert.Equal(new[] { "SucceededNeedsReboot", "guest-new" }, new[] { store.Read("control/setcomputername/state"), Host("computername") });
        }

        [Fact]
        public void DomainJoinJoinsThenUnjoins()
        {
            store.Write("control/domainjoin/domainname", "example.test");
            store.Write("control/domainjoin/password", "secret");
            foreach (var (action, domain) in new[] { ("join", "example.test"), ("unjoin", "") })
            {
                Request("control/domainjoin/action", action, "control/domainjoin/action", null);
                // After each action the password key must be gone; after unjoin the host's domain
                // file is empty.
                Assert.Equal(new[] { "Succeeded", domain, null }, new[] { store.Read("control/domainjoin/state"), Host("domain"), store.Read("control/domainjoin/password") });
            }
        }

        [Fact]
        public void TerminalServicesAllowsAndDenies()
        {
            foreach (string allow in new[] { "1", "0" })
            {
                Request("control/ts", allow, "control/ts", null);
                // Allowing ("1") must store 0 in fDenyTSConnections, and denying must store 1.
                Assert.Equal(new object[] { allow, allow == "1" ? 0 : 1 }, new[] { store.Read("data/ts"), Registry.GetValue(TerminalServer, "fDenyTSConnections", null) });
            }
        }

        [Fact]
        public void BatchCommandRunsAndCutsLongOutput()
        {
            store.Write("control/batcmd/script", "echo hello");
            Request("control/batcmd/state", "READY", "control/batcmd/state", "SUCCESS");
            Assert.Equal(new[] { "0", "hello\n", "" }, Read("control/batcmd/", "return", "stdout", "stderr"));
            // 120 lines of "0123456789\n" give 1320 bytes, over the 1024 kept, so the state turns
            // TRUNCATED.
            store.Write("control/batcmd/script", string.Join("\n", Enumerable.Repeat("echo 0123456789", 120)));
            Request("control/batcmd/state", "READY", "control/batcmd/state", "TRUNCATED");
            Assert.Equal(1024, store.Read("control/batcmd/stdout").Length);
        }

        [Fact]
        public void BugtoolAnswersWithTheArchive()
        {
            Request("control/bugtool/action", "run", "control/bugtool/action", null);
            Assert.Equal("Succeeded", store.Read("control/bugtool/state"));
            Assert.True(File.Exists(store.Read("control/bugtool/output")));
        }

        [Fact]
        public void UpdateCheckNotifiesOfANewerVersionOnly()
        {
            string file = Path.Combine(dir, "update.json");
            StringWriter log = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            // Points the update check at a local file URI, so the feed can be rewritten between
            // checks.
            Registry.SetValue(Machine + @"Software\GalviTo\XenTools\XenGuestAgent", "UpdaterURL", new Uri(file).AbsoluteUri);
            foreach (string version in new[] { "1.0.0.0", "99.0.0.0" })
            {
                File.WriteAllText(file, "{\"version\": \"" + version + "\", \"url\": \"http://updates.test/\"}");
                // Turning the setting off and on again triggers a fresh check on each pass; the
                // sleeps give each check time to run.
                store.Write("/guest_agent_features/Guest_agent_auto_update/parameters/enabled", "0");
                Thread.Sleep(300);
                store.Write("/guest_agent_features/Guest_agent_auto_update/parameters/enabled", "1");
                Thread.Sleep(1000);
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalviTo");
            Assert.Contains("GalviTo VM Tools AutoUpdate: A newer version of XenTools has been found 99.0.0.0Please download from http://updates.test/", log.ToString());
            Assert.DoesNotContain("1.0.0.0", log.ToString());
        }

        [Fact]
        public void CrashdumpSetsCrashDumpEnabled()
        {
            Request("control/crashdump", "2", "control/crashdump", null);
            Assert.Equal(2, Registry.GetValue(Machine + @"SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled", null));
        }

        [Fact]
        public void StaticIpIsAppliedOnceToTheNicWithItsMac()
        {
            const string setting = "xenserver/device/vif/0/static-ip-setting/";
            store.Write(setting + "mac", Mac);
            store.Write(setting + "address", "10.1.2.3/24");
            store.Write(setting + "gateway", "10.1.2.1");
            // The request counts as answered once error-code reads "0".
            Request(setting + "enabled", "1", setting + "error-code", "0");
            // The wait lets any repeated apply show up in the netsh file, which must hold exactly
            // one command.
            Thread.Sleep(1000);
            // The /24 prefix becomes the mask 255.255.255.0.
            Assert.Equal("interface ipv4 set address name=" + Nic.Name + " static 10.1.2.3 255.255.255.0 10.1.2.1\n", Host("netsh"));
        }
    }

    public class Agent : IDisposable
    {
        public readonly string Dir = Wait.NewDirectory();
        public readonly XenIfaceDevice Device;
        public Process Process;

        public Agent() => Device = Wait.OpenDevice(Dir);

        public void Start()
        {
            // A running agent is reused; after the SIGTERM test a new one is started.
            if (Process != null && !Process.HasExited)
                return;
            // Removing the key first means the wait below sees a kick from this process, not a
            // leftover value.
            Device.Remove("data/updated");
            // Runs in the foreground with a lock file in the test directory.
            Process = Wait.Start(Dir, "mono-service", "--no-daemon -l:" + Dir + "/lock " + Path.Combine(Wait.Bin, "XenGuestAgent.exe"));
            Assert.True(Wait.For(() => Device.Read("data/updated") == "1"));
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Directory.Delete(Dir, true);
        }
    }

    public class AgentTests : IClassFixture<Agent>
    {
        readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
            // Each test starts the agent if it is not running.
            agent.Start();
        }

        string Read(string name) => agent.Device.Read(name);

        string StubFile(string name) => Path.Combine(agent.Dir, name);

        [Fact]
        public void AdvertisesAndPublishesEveryReportingFeature()
        {
            string address = GuestTests.Nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            agent.Device.Write("device/vif/0/mac", GuestTests.Mac);
            // A volume entry that does not exist, which the agent must delete.
            agent.Device.Write("data/volumes/9/name", "gone");
            Assert.True(Wait.For(() => Read("attr/vif/0/ipv4/0") == address && Read("data/volumes/9") == null));
            ComputerInfo computer = new ComputerInfo();
            DriveInfo drive = DriveInfo.GetDrives().First(d => d.DriveType == DriveType.Fixed && d.IsReady);
            // meminfo_total is in KiB, so the total physical bytes are divided by 1024.
            Assert.Equal(new[] { "1", "9", "3", "1", "80", "1", computer.OSFullName, Environment.MachineName, (computer.TotalPhysicalMemory / 1024).ToString(), "0", drive.Name, drive.DriveFormat },
                new[] { "attr/PVAddons/Installed", "attr/PVAddons/MajorVersion", "attr/PVAddons/MinorVersion", "attr/PVAddons/MicroVersion", "attr/PVAddons/BuildVersion",
                    "control/feature-ts", "data/os_name", "data/host_name", "data/meminfo_total", "data/xenapp_session_count", "data/volumes/0/name", "data/volumes/0/filesystem" }.Select(Read));
            Assert.InRange(ulong.Parse(Read("data/meminfo_free")), 1UL, computer.TotalPhysicalMemory / 1024);
        }

        [Fact]
        public void AnswersPingAndGarbageCollectAndLogsToTheDevice()
        {
            agent.Device.Write("control/ping", "1");
            agent.Device.Write("control/garbagecollect", "1");
            Assert.True(Wait.For(() => Read("control/ping") == null && Read("control/garbagecollect") == null));
            Assert.Contains("Time set from the hypervisor's clock", File.ReadAllText(StubFile("log")));
        }

        [Fact]
        public void UnplugUnadvertisesAndStopsPublishingUntilReplug()
        {
            // While this stub file exists, the agent must stop advertising features.
            File.WriteAllText(StubFile("unplugged"), "");
            Assert.True(Wait.For(() => Read("control/feature-ts") == null));
            agent.Device.Remove("data");
            // Six seconds without republishing shows that publishing stopped while the device was
            // away.
            Thread.Sleep(6000);
            Assert.Null(Read("data"));
            File.Delete(StubFile("unplugged"));
            // Replugging must bring back the advertised features and a fresh kick.
            Assert.True(Wait.For(() => Read("control/feature-ts") == "1" && Read("data/updated") == "1"));
        }

        [Fact]
        public void ResumeReadvertisesAndSetsTheClock()
        {
            File.Delete(StubFile("host/systemtime"));
            agent.Device.Remove("control/feature-ts");
            // Writes a suspend count one above the current one, which the agent must take as a
            // resume.
            File.WriteAllText(StubFile("suspend"), (agent.Device.SuspendCount + 1).ToString());
            Assert.True(Wait.For(() => Read("control/feature-ts") == "1" && File.Exists(StubFile("host/systemtime"))));
        }

        [Fact]
        public void RelaysTheClipboardBetweenTheStoreAndTheClientsPipe()
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream("XenSvc"))
            {
                pipe.Connect(10000);
                // BinaryWriter sends a length-prefixed string, and the agent answers in the same
                // form, read by BinaryReader below.
                new BinaryWriter(pipe).Write("from\nguest");
                agent.Device.Write("data/set_clipboard", "from host");
                Task<string> text = Task.Run(() => new BinaryReader(pipe).ReadString());
                Assert.True(Wait.For(() => Read("data/report_clipboard") == "from\nguest" && text.IsCompleted));
                Assert.Equal("from host", text.Result);
            }
        }

        [Fact]
        public void SigtermStopsItAndRemovesTheDumpKey()
        {
            // Mono keeps the machine's registry there; another process's keys are seen on disk.
            const string key = "/etc/mono/registry/LocalMachine/software/microsoft/windows/windows error reporting/localdumps/xenguestagent.exe";
            // The agent's ConfigureWerDumps must already have created the key.
            Assert.True(Directory.Exists(key));
            Process.Start("kill", "-TERM " + agent.Process.Id).WaitForExit();
            Assert.True(agent.Process.WaitForExit(10000));
            // The key must be removed once the service stops on SIGTERM.
            Assert.False(Directory.Exists(key));
        }
    }
}
