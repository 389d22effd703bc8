// Stand-in for Windows' radio API (Windows.Devices.Radios), answering from the simulated world.
using System.Collections.Generic;
using System.Threading.Tasks;
using WiFiStub;

namespace Windows.Devices.Radios {
    public enum RadioKind { Other, WiFi }
    public enum RadioState { Unknown, On, Off }

    public sealed class Radio {
        public RadioKind Kind { get; private set; }
        public RadioState State { get; private set; }

        // "radio none": no Wi-Fi radio at all.
        public static Task<IReadOnlyList<Radio>> GetRadiosAsync() {
            string r = Air.Get("radio", "on");
            IReadOnlyList<Radio> all = r == "none" ? new Radio[0]
                : new[] { new Radio { Kind = RadioKind.WiFi, State = r == "off" ? RadioState.Off : RadioState.On } };
            return Task.FromResult(all);
        }
    }
}
