// Stand-in for Windows' connectivity and tethering API (Windows.Networking.Connectivity and
// .NetworkOperators): another app's Mobile Hotspot is the "hotspot on|off" line of the simulated world.
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using WiFiStub;

namespace Windows.Networking.Connectivity {
    public sealed class ConnectionProfile { }

    public static class NetworkInformation {
        // The wired adapter always has internet here.
        public static ConnectionProfile GetInternetConnectionProfile() => new ConnectionProfile();
    }
}

namespace Windows.Networking.NetworkOperators {
    public enum TetheringOperationalState { Unknown, On, Off }

    public sealed class NetworkOperatorTetheringManager {
        public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile) => new NetworkOperatorTetheringManager();

        public TetheringOperationalState TetheringOperationalState =>
            Air.Hotspot ? TetheringOperationalState.On : TetheringOperationalState.Off;

        public Task StopTetheringAsync() { Air.Set("hotspot", "off"); return Task.CompletedTask; }
    }
}
