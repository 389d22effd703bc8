// Stand-in for Windows' Wi-Fi Direct API (Windows.Devices.WiFiDirect, with the Windows.Foundation,
// Windows.Devices.Enumeration and Windows.Security.Credentials types it uses). A started publisher
// watches the simulated world: "phone MAC SSID PASSPHRASE" lines join it, "hotspot on" aborts it.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Credentials;
using WiFiStub;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Enumeration {
    public sealed class DeviceInformation { public string Id { get; internal set; } }
}

namespace Windows.Security.Credentials {
    public sealed class PasswordCredential { public string Password { get; set; } }
}

namespace Windows.Devices.WiFiDirect {
    public enum WiFiDirectError { Success, RadioNotAvailable, ResourceInUse }
    public enum WiFiDirectConnectionStatus { Disconnected, Connected }
    public enum WiFiDirectAdvertisementPublisherStatus { Created, Started, Stopped, Aborted }

    public sealed class WiFiDirectLegacySettings {
        public bool IsEnabled { get; set; }
        public string Ssid { get; set; }
        public PasswordCredential Passphrase { get; set; }
    }

    public sealed class WiFiDirectAdvertisement {
        public bool IsAutonomousGroupOwnerEnabled { get; set; }
        public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
    }

    public sealed class WiFiDirectAdvertisementPublisherStatusChangedEventArgs {
        public WiFiDirectAdvertisementPublisherStatus Status { get; internal set; }
        public WiFiDirectError Error { get; internal set; }
    }

    public sealed class WiFiDirectAdvertisementPublisher {
        readonly HashSet<string> joined = new HashSet<string>(); // ids of phones that joined and have not left since
        Timer watch;
        public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();
        public WiFiDirectAdvertisementPublisherStatus Status { get; private set; }
        public event TypedEventHandler<WiFiDirectAdvertisementPublisher, WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        void Become(WiFiDirectAdvertisementPublisherStatus s, WiFiDirectError e = WiFiDirectError.Success) {
            Status = s;
            StatusChanged?.Invoke(this, new WiFiDirectAdvertisementPublisherStatusChangedEventArgs { Status = s, Error = e });
        }

        // A hotspot on aborts the publisher.
        bool Blocked() {
            if (!Air.Hotspot) return false;
            watch?.Dispose();
            Become(WiFiDirectAdvertisementPublisherStatus.Aborted, WiFiDirectError.ResourceInUse);
            return true;
        }

        /// <summary>
        /// Only a hotspot line aborts this stub's publisher, so it never reports RadioNotAvailable
        /// and ignores the radio state; Windows aborts a publisher with RadioNotAvailable when the
        /// Wi-Fi radio is off.
        /// </summary>
        public void Start() {
            lock (joined) { if (Blocked()) return; Become(WiFiDirectAdvertisementPublisherStatus.Started); }
            watch = new Timer(_ => Watch(), null, 0, 200);
        }

        public void Stop() {
            lock (joined) { watch?.Dispose(); Become(WiFiDirectAdvertisementPublisherStatus.Stopped); }
        }

        void Watch() {
            lock (joined) {
                if (Status != WiFiDirectAdvertisementPublisherStatus.Started || Blocked()) return;
                var legacy = Advertisement.LegacySettings;
                var here = Air.Lines().Where(w => w.Length == 4 && w[0] == "phone" && legacy.IsEnabled
                    && w[2] == legacy.Ssid && w[3] == legacy.Passphrase?.Password).Select(w => "WiFiDirect#" + w[1]).ToList();
                foreach (var id in joined.Except(here).ToList()) { joined.Remove(id); WiFiDirectDevice.Leave(id); }
                foreach (var id in here.Where(joined.Add)) WiFiDirectConnectionListener.Raise(id);
            }
        }
    }

    public sealed class WiFiDirectConnectionRequest {
        public DeviceInformation DeviceInformation { get; internal set; }
    }

    public sealed class WiFiDirectConnectionRequestedEventArgs {
        readonly WiFiDirectConnectionRequest request;
        internal WiFiDirectConnectionRequestedEventArgs(string id) { request = new WiFiDirectConnectionRequest { DeviceInformation = new DeviceInformation { Id = id } }; }
        public WiFiDirectConnectionRequest GetConnectionRequest() => request;
    }

    public sealed class WiFiDirectConnectionListener {
        static readonly List<WiFiDirectConnectionListener> All = new List<WiFiDirectConnectionListener>();
        public WiFiDirectConnectionListener() { lock (All) All.Add(this); }
        public event TypedEventHandler<WiFiDirectConnectionListener, WiFiDirectConnectionRequestedEventArgs> ConnectionRequested;

        internal static void Raise(string id) {
            WiFiDirectConnectionListener[] all; lock (All) all = All.ToArray();
            foreach (var l in all) l.ConnectionRequested?.Invoke(l, new WiFiDirectConnectionRequestedEventArgs(id));
        }
    }

    public sealed class WiFiDirectDevice : System.IDisposable {
        static readonly List<WiFiDirectDevice> Live = new List<WiFiDirectDevice>();
        public string DeviceId { get; private set; }
        public WiFiDirectConnectionStatus ConnectionStatus { get; private set; } = WiFiDirectConnectionStatus.Connected;
        public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// Any id gives at once a Connected device here; Windows connects to the actual peer and
        /// can fail to.
        /// </summary>
        public static Task<WiFiDirectDevice> FromIdAsync(string id) {
            var d = new WiFiDirectDevice { DeviceId = id };
            lock (Live) Live.Add(d);
            return Task.FromResult(d);
        }

        // The phone has left: its devices turn Disconnected.
        internal static void Leave(string id) {
            WiFiDirectDevice[] gone; lock (Live) { gone = Live.Where(d => d.DeviceId == id).ToArray(); Live.RemoveAll(gone.Contains); }
            foreach (var d in gone) { d.ConnectionStatus = WiFiDirectConnectionStatus.Disconnected; d.ConnectionStatusChanged?.Invoke(d, null); }
        }

        public void Dispose() { lock (Live) Live.Remove(this); }
    }
}
