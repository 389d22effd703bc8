// Stand-in for the Wi-Fi radio and its surroundings: the simulated world in the text file named by
// WIFI_STUB, read afresh at each query. Unset or missing: radio on and nothing else.
using System;
using System.IO;
using System.Linq;

namespace WiFiStub {
    static class Air {
        static string Name => Environment.GetEnvironmentVariable("WIFI_STUB");
        static string[] Words(string l) => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        // Each line as its words; blank lines dropped.
        public static string[][] Lines() {
            try { return File.ReadAllLines(Name).Select(Words).Where(w => w.Length > 0).ToArray(); }
            catch { return new string[0][]; }
        }

        // The last "key value" line wins.
        public static string Get(string key, string dflt) =>
            Lines().LastOrDefault(w => w.Length > 1 && w[0] == key)?[1] ?? dflt;

        // Another app's Mobile Hotspot, which holds the only radio.
        public static bool Hotspot => Get("hotspot", "off") == "on";

        // Every "key ..." line becomes "key value", through a temporary file so readers never see half of it.
        public static void Set(string key, string value) {
            File.WriteAllLines(Name + ".tmp", File.ReadAllLines(Name).Select(l => Words(l).FirstOrDefault() == key ? key + " " + value : l));
            File.Move(Name + ".tmp", Name, true);
        }
    }
}
