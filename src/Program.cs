using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Windows.Devices.WiFiDirect;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;
using Windows.Security.Credentials;

// Wi-Fi Direct legacy (GO) publisher. Wi-Fi yes, hotspot no -> the client keeps internet.
// Protocol: SSID PASS [parentpid]; STDOUT "STATUS <x>", "USERS n", "DEVICES mac,mac".
// STDIN: KICK <mac> -> gone from DEVICES on the next 1s query.

static class Program {
    static readonly object Lock = new object();
    static readonly List<WiFiDirectDevice> Devices = new List<WiFiDirectDevice>();
    static int lastUsers = -1;
    static string lastMacs = null;
    static readonly System.Text.RegularExpressions.Regex MacRe =
        new System.Text.RegularExpressions.Regex(@"([0-9a-fA-F]{2}[:-]){5}[0-9a-fA-F]{2}");
    static WiFiDirectConnectionListener listener;
    static WiFiDirectError abortError = WiFiDirectError.Success;

    static string MacOf(WiFiDirectDevice d) {
        try {
            var m = MacRe.Match(d.DeviceId ?? "");
            return m.Success ? m.Value.ToLowerInvariant().Replace(':', '-') : "";
        } catch { return ""; }
    }

    // Is there a Wi-Fi radio that is on?
    // Win32 directly. On a VM there is none -> clean error instead of a spinning WiFiDirect call.
    [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint ver, IntPtr res, out uint neg, out IntPtr h);
    [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(IntPtr h, IntPtr res, out IntPtr list);
    [DllImport("wlanapi.dll")] static extern int WlanQueryInterface(IntPtr h, ref Guid g, int op, IntPtr res, out int size, out IntPtr data, IntPtr type);
    [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(IntPtr p);
    [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(IntPtr h, IntPtr res);

    // 1 = yes, 0 = definitely not, -1 = no idea
    static int WlanRadio() {
        uint neg; IntPtr h;
        if (WlanOpenHandle(2, IntPtr.Zero, out neg, out h) != 0) return -1; // no Wi-Fi service
        try {
            IntPtr list;
            if (WlanEnumInterfaces(h, IntPtr.Zero, out list) != 0) return -1;
            try {
                int n = Marshal.ReadInt32(list);
                for (int i = 0; i < n; i++) {
                    // Each WLAN_INTERFACE_INFO entry is 532 bytes and the array starts 8 bytes in,
                    // after the item count and index. The GUID is the first 16 bytes of each
                    // entry.
                    IntPtr p = new IntPtr(list.ToInt64() + 8 + i * 532); // GUID + description
                    var gb = new byte[16]; Marshal.Copy(p, gb, 0, 16);
                    Guid g = new Guid(gb);
                    int size; IntPtr data;
                    // opcode 4 = wlan_intf_opcode_radio_state -> WLAN_RADIO_STATE
                    if (WlanQueryInterface(h, ref g, 4, IntPtr.Zero, out size, out data, IntPtr.Zero) != 0) return 1;
                    try {
                        int phys = Marshal.ReadInt32(data);
                        // The phy count is capped at 64 so a bad count never reads past the
                        // returned buffer.
                        for (int ph = 0; ph < phys && ph < 64; ph++) {
                            // PhySoftwareState=2, HardwareState=3; 2 = off
                            int sw = Marshal.ReadInt32(data, 4 + ph * 12 + 4), hw = Marshal.ReadInt32(data, 4 + ph * 12 + 8);
                            if (sw != 2 && hw != 2) return 1; // at least one phy on
                        }
                    } finally { WlanFreeMemory(data); }
                }
                // Interfaces were found but every phy on them is off. With no interfaces at all
                // this also returns 0.
                return 0;
            } finally { WlanFreeMemory(list); }
        } catch { return -1; }
        finally { WlanCloseHandle(h, IntPtr.Zero); }
    }

    static async Task<int> WiFi() {
        int q = WlanRadio(); // direct, ground truth
        if (q >= 0) return q;
        try {
            var radios = await Radio.GetRadiosAsync();
            return radios.Any(r => r.Kind == RadioKind.WiFi && r.State == RadioState.On) ? 1 : 0;
        } catch { return 1; } // no idea -> let it go, the publisher error is enough then
    }

    // Does the system even have a Wi-Fi radio, as opposed to a purely Ethernet/VM machine?
    // WMI adapter list:
    //   PhysicalMediumType 9 = native 802.11, otherwise a Wi-Fi-named adapter.
    static bool HasWiFiHardware() {
        try {
            using (var s = new System.Management.ManagementObjectSearcher(@"root\StandardCimv2",
                    "SELECT InterfaceDescription, NdisPhysicalMedium, Virtual FROM MSFT_NetAdapter")) {
                foreach (System.Management.ManagementObject o in s.Get()) {
                    string d = o["InterfaceDescription"] as string ?? "";
                    bool virt = o["Virtual"] is bool && (bool)o["Virtual"];
                    uint pmt = o["NdisPhysicalMedium"] == null ? 0u : Convert.ToUInt32(o["NdisPhysicalMedium"]);
                    // Virtual adapters and the Wi-Fi Direct virtual adapter are skipped. Without
                    // that, the publisher's own adapter would count as Wi-Fi hardware.
                    if (virt || d.IndexOf("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (pmt == 9 || d.IndexOf("Wi-Fi", StringComparison.OrdinalIgnoreCase) >= 0
                        || d.IndexOf("Wireless", StringComparison.OrdinalIgnoreCase) >= 0
                        || d.IndexOf("802.11", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
        } catch { return true; } // cannot tell -> do not block on a guess
        return false;
    }

    /// <summary>
    /// Writes are locked and flushed, so lines from the event handlers and the loop never
    /// interleave and the parent gets them at once.
    /// </summary>
    static void Say(string s) { lock (Lock) { Console.Out.WriteLine(s); Console.Out.Flush(); } }

    static int Main(string[] args) {
        if (args.Length < 2) { Say("USAGE ssid pass [parentPid]"); return 2; }
        string ssid = args[0], pass = args[1];
        // A non-numeric pid throws here, outside the try, and ends the process before any STATUS
        // line.
        int parent = args.Length > 2 ? int.Parse(args[2]) : 0;
        try { return Run(ssid, pass, parent).GetAwaiter().GetResult(); }
        catch (Exception e) { Say("STATUS Aborted " + e.Message.Replace("\r"," ").Replace("\n"," ")); return 6; }
    }

    static async Task<int> Run(string ssid, string pass, int parent) {
        // No Wi-Fi radio at all (VM without USB passthrough) -> clean message
        // instead of the raw Windows error "Verbindungsherstellung mit einem Dienst fehlgeschlagen".
        if (await WiFi() == 0) { Say(HasWiFiHardware() ? "WIFI_OFF" : "NO_WIFI"); return 5; }

        // The Hotspot (tethering) of another app holds the only Wi-Fi radio:
        // WiFiDirect then fails with GoNegotiationFailure. Take it down first.
        try {
            var prof = NetworkInformation.GetInternetConnectionProfile();
            if (prof != null) {
                var tm = NetworkOperatorTetheringManager.CreateFromConnectionProfile(prof);
                if (tm != null && tm.TetheringOperationalState != TetheringOperationalState.Off)
                    await tm.StopTetheringAsync();
            }
        } catch { }

        var pub = new WiFiDirectAdvertisementPublisher();
        pub.StatusChanged += delegate(WiFiDirectAdvertisementPublisher s, WiFiDirectAdvertisementPublisherStatusChangedEventArgs e) {
            // The listener is created once, only after the first Started. Later Started events
            // keep the existing ConnectionRequested handler, so it is never added twice.
            if (e.Status == WiFiDirectAdvertisementPublisherStatus.Started && listener == null) {
                listener = new WiFiDirectConnectionListener();
                listener.ConnectionRequested += OnRequest;
            }
            // The error is kept so the loop can tell a radio loss from other aborts.
            if (e.Status == WiFiDirectAdvertisementPublisherStatus.Aborted) abortError = e.Error;
            Say("STATUS " + e.Status + (e.Status == WiFiDirectAdvertisementPublisherStatus.Aborted ? " " + e.Error : ""));
        };
        var ad = pub.Advertisement;
        // Autonomous group owner plus legacy settings let ordinary phones join with SSID and
        // passphrase, without Wi-Fi Direct negotiation.
        ad.IsAutonomousGroupOwnerEnabled = true;
        ad.LegacySettings.IsEnabled = true;
        ad.LegacySettings.Ssid = ssid;                 // chosen by us, identical for every phone
        var cred = new PasswordCredential(); cred.Password = pass;
        ad.LegacySettings.Passphrase = cred;
        pub.Start();

        // stdin is read on its own thread so the loop below keeps its 1s rhythm.
        var stdinGone = new ManualResetEvent(false);
        var thr = new Thread(delegate() { string l; try { while ((l = Console.In.ReadLine()) != null) {
            l = l.Trim();
            if (l.StartsWith("KICK ")) {
                // The MAC is normalised like MacOf (lowercase, dashes), so "AA:BB:..." and
                // "aa-bb-..." both match.
                string mac = l.Substring(5).Trim().ToLowerInvariant().Replace(':', '-');
                List<WiFiDirectDevice> hit;
                // Matching and removal happen under the list lock, so a KICK cannot race with
                // OnRequest or the status handler. Every device with that MAC is removed.
                lock (Devices) { hit = Devices.Where(x => MacOf(x) == mac).ToList(); foreach (var d in hit) Devices.Remove(d); }
                // dispose outside the lock
                foreach (var d in hit) { try { d.Dispose(); } catch { } }
            }
        } } catch { } stdinGone.Set(); });
        thr.IsBackground = true; thr.Start();
        // Each pass waits up to 1s, which gives USERS/DEVICES their one-second rhythm.
        while (!stdinGone.WaitOne(1000)) {
            if (pub.Status == WiFiDirectAdvertisementPublisherStatus.Aborted) {
                if (abortError == WiFiDirectError.RadioNotAvailable || await WiFi() == 0) {
                    Say("WIFI_OFF");
                }
                // The publisher is not restarted here. Exit code 6 means the same as an unhandled
                // abort in Main.
                return 6; // parent takes over
            }
            // Exit code 5 matches the early WIFI_OFF/NO_WIFI exit, so the parent sees one code for
            // "no radio".
            if (await WiFi() == 0) { Say("WIFI_OFF"); try { pub.Stop(); } catch { } return 5; }
            if (parent > 0 && !Alive(parent)) break;
            int users; string macs;
            // The MAC list is sorted, so the same set of devices always gives the same string and
            // DEVICES is printed only on a real change.
            lock (Devices) { users = Devices.Count; macs = string.Join(",", Devices.Select(MacOf).Where(m => m != "").OrderBy(m => m)); }
            // lastUsers starts at -1 and lastMacs at null, so the first pass always prints both
            // lines, even "USERS 0" and an empty DEVICES.
            if (users != lastUsers) { lastUsers = users; Say("USERS " + users); }
            if (macs != lastMacs) { lastMacs = macs; Say("DEVICES " + macs); }
        }
        try { pub.Stop(); } catch { }
        return 0;
    }
    /// <summary>
    /// A missing pid throws, and that counts as "not alive".
    /// </summary>
    static bool Alive(int pid) { try { return !Process.GetProcessById(pid).HasExited; } catch { return false; } }

    /// <summary>
    /// async void: exceptions are caught inside, because any that escaped would end the process.
    /// </summary>
    static async void OnRequest(WiFiDirectConnectionListener sender, WiFiDirectConnectionRequestedEventArgs e) {
        try {
            WiFiDirectConnectionRequest req = e.GetConnectionRequest();
            WiFiDirectDevice dev = await WiFiDirectDevice.FromIdAsync(req.DeviceInformation.Id);
            if (dev == null) return;
            lock (Devices) Devices.Add(dev);
            dev.ConnectionStatusChanged += delegate(WiFiDirectDevice d, object o) {
                // Devices that drop out are removed and disposed here. A device already removed
                // by KICK is simply not found, and KICK disposes it.
                if (d.ConnectionStatus != WiFiDirectConnectionStatus.Connected) {
                    bool had; lock (Devices) had = Devices.Remove(d);
                    if (had) { try { d.Dispose(); } catch { } }
                }
            };
            // deliberately no Connect(): the device connecting is enough for the hardware handshake
        } catch (Exception ex) { Say("ERROR " + ex.Message.Replace("\r"," ").Replace("\n"," ")); }
    }
}
