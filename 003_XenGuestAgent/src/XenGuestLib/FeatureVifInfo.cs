using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace XenGuestLib
{
    /// <summary>
    /// Reports the addresses of the NIC with each VIF's MAC.
    /// </summary>
    public class FeatureVifInfo : Feature
    {
        private readonly string devices;
        private readonly string attributes;

        public FeatureVifInfo(XenStore store)
            : this(store, "device/vif", "attr/vif")
        {
        }

        protected FeatureVifInfo(XenStore store, string devices, string attributes)
            : base(store)
        {
            this.devices = devices;
            this.attributes = attributes;
        }

        internal static NetworkInterface FindNic(string mac)
        {
            // "00:16:3e:0a:0b:0c" and "00-16-3E-0A-0B-0C" both become "00163e0a0b0c". This is
            // compared without case to PhysicalAddress's unseparated hex. A null MAC matches no
            // NIC.
            string wanted = mac?.Replace(":", "").Replace("-", "");
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic =>
                string.Equals(nic.GetPhysicalAddress().ToString(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        protected override bool Refresh(bool force)
        {
            bool changed = false;
            foreach (string n in Store.List(devices))
            {
                NetworkInterface nic = FindNic(Store.Read(devices + "/" + n + "/mac"));
                // A VIF whose MAC matches no local NIC is skipped.
                if (nic == null)
                    continue;
                // Each address family numbers from 0 per NIC, giving keys like attr/vif/0/ipv4/0
                // and attr/vif/0/ipv6/0. Any address that is not IPv4 counts as IPv6.
                int ipv4 = 0, ipv6 = 0;
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    string key = address.Address.AddressFamily == AddressFamily.InterNetwork ? "/ipv4/" + ipv4++ : "/ipv6/" + ipv6++;
                    changed |= Set(attributes + "/" + n + key, address.Address.ToString(), force);
                }
            }
            return changed;
        }
    }

    /// <summary>
    /// Reports SR-IOV virtual functions under their own tree.
    /// </summary>
    public class FeatureSriovInfo : FeatureVifInfo
    {
        public FeatureSriovInfo(XenStore store)
            : base(store, "xenserver/device/net-sriov-vf", "xenserver/attr/net-sriov-vf")
        {
        }
    }
}
