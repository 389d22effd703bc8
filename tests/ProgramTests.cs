/*
 * Runs the built Program.dll under dotnet as a child process whose world is a temp file named by
 * WIFI_STUB, and queues each stdout line as it arrives. Tests drive the child by rewriting that
 * file or writing to its stdin, then wait for expected lines and exit codes. Wait consumes lines
 * in order, so each Wait only sees output after the previous match, and expected lines must be
 * awaited in output order. Seen keeps every consumed line for failure messages and exact-output
 * checks, and Dispose kills the child and deletes the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the built Program as its parent does: arguments, stdin and stdout pipes, and
// WIFI_STUB naming a simulated Wi-Fi world that the test writes and edits.
public class ProgramTests {
    /// <summary>
    /// Phone lines in the stub's format, matching the SSID and passphrase that Started passes by
    /// default.
    /// </summary>
    const string Phone1 = "phone AA:BB:CC:DD:EE:01 MySSID secret123\n", Phone2 = "phone AA:BB:CC:DD:EE:02 MySSID secret123\n";

    sealed class Child : IDisposable {
        public readonly string Air = Path.GetTempFileName();
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Filled on the output-reader thread and drained by Wait and Exit on the test thread.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly Process P;

        public Child(string air, params string[] args) {
            Write(air);
            var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            foreach (var a in args) si.ArgumentList.Add(a);
            si.Environment["WIFI_STUB"] = Air;
            P = Process.Start(si);
            // A null Data marks the end of stdout and is not queued.
            P.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            P.BeginOutputReadLine();
        }

        // Replaced whole, so the program never reads half a file.
        public void Write(string air) { File.WriteAllText(Air + ".new", air); File.Move(Air + ".new", Air, true); }

        // Reads lines until this one; fails after 10 s without it.
        public void Wait(string line) {
            string l;
            // Lines before the wanted one are consumed and only kept in Seen, so no later Wait can
            // match them.
            do Assert.True(lines.TryTake(out l, 10000), "no '" + line + "' after: " + string.Join(" | ", Seen));
            while (Add(l) != line);
        }
        string Add(string l) { Seen.Add(l); return l; }

        public int Exit() {
            Assert.True(P.WaitForExit(10000), "still running after: " + string.Join(" | ", Seen));
            // Unlike the timed overload, this one also waits for the asynchronous output handlers
            // to finish, so the drain below sees every line.
            P.WaitForExit(); // the rest of stdout
            while (lines.TryTake(out var l)) Seen.Add(l);
            return P.ExitCode;
        }

        /// <summary>
        /// Kill can throw when the child has already exited; catching it lets the temp file still
        /// be deleted.
        /// </summary>
        public void Dispose() { try { P.Kill(); } catch { } File.Delete(Air); }
    }

    static Child Started(string air, params string[] args) {
        // Explicit arguments replace both defaults, so a test adding a parent pid must also pass
        // the SSID and passphrase.
        var c = new Child(air, args.Length > 0 ? args : new[] { "MySSID", "secret123" });
        c.Wait("STATUS Started");
        return c;
    }

    [Fact]
    public void NoArgumentsGiveUsage() {
        using var c = new Child("");
        Assert.Equal(2, c.Exit());
        Assert.Equal(new[] { "USAGE ssid pass [parentPid]" }, c.Seen);
    }

    [Fact]
    public void PublishesAndReportsPhonesThatMatch() {
        using var c = Started("radio on\n");
        c.Wait("USERS 0");
        // An empty device list gives "DEVICES" followed by a single space.
        c.Wait("DEVICES ");
        // Only 01 and 02 match both SSID and passphrase (03 has the wrong passphrase, 04 another
        // SSID); they are reported lowercased with dashes and sorted, though 02 is written first.
        c.Write(Phone2 + "phone AA:BB:CC:DD:EE:03 MySSID wrong\n" + Phone1 + "phone AA:BB:CC:DD:EE:04 Other secret123\n");
        c.Wait("USERS 2");
        c.Wait("DEVICES aa-bb-cc-dd-ee-01,aa-bb-cc-dd-ee-02");
    }

    [Fact]
    public void KickDropsThatDevice() {
        using var c = Started(Phone1 + Phone2);
        c.Wait("DEVICES aa-bb-cc-dd-ee-01,aa-bb-cc-dd-ee-02");
        // KICK takes the colon form with uppercase hex, while DEVICES reports lowercase with
        // dashes.
        c.P.StandardInput.WriteLine("KICK AA:BB:CC:DD:EE:01");
        c.P.StandardInput.Flush();
        c.Wait("USERS 1");
        c.Wait("DEVICES aa-bb-cc-dd-ee-02");
    }

    [Fact]
    public void PhoneThatLeavesIsDropped() {
        using var c = Started(Phone1 + Phone2);
        c.Wait("DEVICES aa-bb-cc-dd-ee-01,aa-bb-cc-dd-ee-02");
        // Dropping the 01 line makes the stub's 200 ms watch disconnect that device.
        c.Write(Phone2);
        c.Wait("USERS 1");
        c.Wait("DEVICES aa-bb-cc-dd-ee-02");
    }

    // With the WLAN service off the radio API decides instead.
    [Theory]
    [InlineData("radio off\n", "WIFI_OFF")]
    [InlineData("radio none\n", "NO_WIFI")]
    [InlineData("wlansvc off\nradio off\n", "WIFI_OFF")]
    public void NoRadioAtTheStart(string air, string said) {
        using var c = new Child(air, "MySSID", "secret123");
        // Exit code 5 with that one line and no STATUS line, since the publisher never starts.
        Assert.Equal(5, c.Exit());
        Assert.Equal(new[] { said }, c.Seen);
    }

    // A radio loss is WIFI_OFF and 5; any other abort is 6, without WIFI_OFF.
    [Theory]
    [InlineData("radio off\n", "WIFI_OFF", 5)]
    [InlineData("hotspot on\n", "STATUS Aborted ResourceInUse", 6)]
    public void LossWhileRunning(string air, string said, int code) {
        using var c = Started("radio on\n");
        c.Wait("USERS 0");
        c.Write(air);
        c.Wait(said);
        Assert.Equal(code, c.Exit());
        // WIFI_OFF appears exactly when the exit code is 5.
        Assert.Equal(code == 5, c.Seen.Contains("WIFI_OFF"));
    }

    [Fact]
    public void AnotherAppsHotspotIsStoppedFirst() {
        using var c = Started("hotspot on\n");
        // The program stopped the hotspot through the stub, which rewrote only that line, so the
        // file holds nothing else.
        Assert.Equal("hotspot off", File.ReadAllText(c.Air).Trim());
    }

    [Fact]
    public void EndsWhenStdinCloses() {
        // An empty world means the radio is on with no phones.
        using var c = Started("");
        c.P.StandardInput.Close();
        c.Wait("STATUS Stopped");
        Assert.Equal(0, c.Exit());
    }

    [Fact]
    public void EndsWhenTheParentDies() {
        // The child gets this short-lived process's id as its parent and must exit with 0 about a
        // second later, once it has gone.
        using var parent = Process.Start("sleep", "1");
        using var c = Started("", "MySSID", "secret123", parent.Id.ToString());
        Assert.Equal(0, c.Exit());
    }
}
