using System.Collections.Generic;
using System.Linq;

namespace XenGuestLib
{
    /// <summary>
    /// Applies each static-ip-setting once, with netsh, to the NIC with its MAC.
    /// </summary>
    public class FeatureStaticIpVif : Feature
    {
        private readonly string devices;
        private readonly Dictionary<string, string> applied = new Dictionary<string, string>();

        public FeatureStaticIpVif(XenStore store)
            : this(store, "xenserver/device/vif")
        {
        }

        protected FeatureStaticIpVif(XenStore store, string devices)
            : base(store, "control/feature-static-ip-setting", devices)
        {
            this.devices = devices;
        }

        protected override void OnRequest()
        {
            foreach (string n in Store.List(devices))
            {
                string key = devices + "/" + n + "/static-ip-setting/";
                string enabled = Store.Read(key + "enabled");
                string[] setting = { enabled, Store.Read(key + "mac"), Store.Read(key + "address"), Store.Read(key + "gateway") };
                // Without an enabled value nothing is applied or recorded. An unchanged setting is
                // never applied twice, but a changed one is applied again.
                if (enabled == null || (applied.TryGetValue(key, out string last) && last == string.Join("|", setting)))
                    continue;
                applied[key] = string.Join("|", setting);

                // Defaults to DHCP, so any enabled value other than "1" reverts the NIC. An
                // unknown MAC leaves the name empty.
                string arguments = "interface ipv4 set address name=\"" + FeatureVifInfo.FindNic(setting[1])?.Name + "\" source=dhcp";
                if (enabled == "1")
                {
                    string[] address = setting[2].Split('/');
                    uint mask = uint.MaxValue << (32 - int.Parse(address[1]));
                    // A null gateway leaves a trailing space, which TrimEnd drops.
                    arguments = arguments.Replace("source=dhcp", "static " + address[0] + " " +
                        string.Join(".", new[] { 24, 16, 8, 0 }.Select(shift => (mask >> shift) & 255)) + " " + setting[3]).TrimEnd();
                }
                int result = Run("netsh", arguments, out string output, out string error);
                // Written for every setting that is applied. error-msg is empty on success.
                Store.Write(key + "error-code", result.ToString());
                Store.Write(key + "error-msg", result == 0 ? "" : (output + error).Trim());
            }
        }
    }

    /// <summary>
    /// Applies the same handling to the SR-IOV virtual function tree.
    /// </summary>
    public class FeatureStaticIpSriov : FeatureStaticIpVif
    {
        public FeatureStaticIpSriov(XenStore store)
            : base(store, "xenserver/device/net-sriov-vf")
        {
        }
    }
}
