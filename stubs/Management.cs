// Stand-in for WMI (System.Management): MSFT_NetAdapter as the simulated world has it, a wired
// adapter always and a Wi-Fi adapter (NdisPhysicalMedium 9) unless "radio none".
using System;
using System.Collections.Generic;
using WiFiStub;

namespace System.Management {
    public sealed class ManagementObject {
        readonly Dictionary<string, object> props;
        internal ManagementObject(string description, uint medium) {
            props = new Dictionary<string, object> { ["InterfaceDescription"] = description, ["NdisPhysicalMedium"] = medium, ["Virtual"] = false };
        }
        public object this[string name] => props.TryGetValue(name, out var v) ? v : null;
    }

    public sealed class ManagementObjectSearcher : IDisposable {
        public ManagementObjectSearcher(string scope, string query) { }

        public IEnumerable<ManagementObject> Get() {
            yield return new ManagementObject("Ethernet Adapter", 14); // 802.3
            if (Air.Get("radio", "on") != "none") yield return new ManagementObject("Wireless LAN Adapter", 9);
        }

        public void Dispose() { }
    }
}
