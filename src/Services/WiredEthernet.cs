/*
 * Reports whether a wired Ethernet interface is present, has link and has an IPv4 address, on iOS
 * and macOS only, without changing any adapter. Probe scans interfaces named en plus a number,
 * drops those excluded by platform rules, and returns a Snapshot whose State ranks an up adapter
 * with an address as Ready, else any up one as NoAddress, else any adapter as NoLink, else None.
 * WaitForReady polls Probe until Ready or time runs out, logging each change, and Advice turns
 * NoLink or NoAddress into guidance. On macOS the excluded ports come from networksetup output
 * cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace J2534RamLogger.Avalonia.Services
{
    /// <summary>
    /// Is a WIRED Ethernet link to the car actually there, right now? -- and if
    /// so, which IP did it get? Side-effect-free: nothing here changes the
    /// adapter's address or tells the car anything. Only iOS and macOS are
    /// probed; elsewhere the snapshot is "not known".
    /// </summary>
    public static class WiredEthernet
    {
        /// <summary>Explains WHY there is no wired address yet (if it can tell).</summary>
        public enum State
        {
            None,       // no Ethernet adapter plugged in at all
            NoLink,     // adapter plugged in, car has not switched its port on
            NoAddress,  // link up, but no IPv4 address
            Ready,
        }

        /// <summary>One candidate wired interface seen on the system.</summary>
        public sealed record Adapter(string Name, bool Up, string Ip)
        {
            /// <summary>
            /// Such an address still counts as Ready, since State only checks that Ip is non-empty.
            /// </summary>
            public bool LinkLocal => Ip.StartsWith("169.254.", StringComparison.Ordinal);
        }

        /// <summary>The result of one probe: whether it could tell, and the adapters found.</summary>
        public sealed record Snapshot(bool Known, List<Adapter> Adapters)
        {
            /// <summary>The overall state across all adapters.</summary>
            public State State
                => Adapters.Any(a => a.Up && a.Ip.Length > 0) ? State.Ready
                 : Adapters.Any(a => a.Up)                    ? State.NoAddress
                 : Adapters.Count > 0                          ? State.NoLink
                 :                                              State.None;

            /// <summary>The one worth talking about: up with an address, else up, else the first.</summary>
            public Adapter? Best
                => Adapters.FirstOrDefault(a => a.Up && a.Ip.Length > 0)
                ?? Adapters.FirstOrDefault(a => a.Up)
                ?? Adapters.FirstOrDefault();

            /// <summary>A short description of the state for the log.</summary>
            public string Describe()
                => State switch
                {
                    State.Ready     => "link up, " + Best!.Ip + " on " + Best.Name,
                    State.NoAddress => "link up on " + Best!.Name + ", but no IP address yet",
                    State.NoLink    => "adapter " + Best!.Name + " plugged in, no link from the car",
                    _               => "no Ethernet adapter plugged in",
                };
        }

        /// <summary>Probe the system once. Cheap, no side effects.</summary>
        public static Snapshot Probe()
        {
            bool ios   = OperatingSystem.IsIOS();
            bool macos = OperatingSystem.IsMacOS();

            // iOS simulator: no cable to plug in.
            if (ios && Environment.GetEnvironmentVariable("SIMULATOR_DEVICE_NAME") != null)
                return new Snapshot(Known: false, new List<Adapter>());
            // Other OSes: "nothing to say" rather than "something is wrong".
            if (!ios && !macos)
                return new Snapshot(Known: false, new List<Adapter>());

            // On the Mac, Wi-Fi, Thunderbolt and built-in ports are excluded via
            // networksetup's port list; NetworkInformation itself cannot tell them apart.
            var macBuiltIn = macos ? MacBuiltInPorts() : null;
            // Adapters are kept in enumeration order, which decides Best when several qualify
            // equally.
            var found   = new List<Adapter>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string n = ni.Name ?? "";
                    int i;
                    // Only names of the form en followed by an integer, such as en5, are kept;
                    // eth0 or enX are skipped.
                    if (!n.StartsWith("en", StringComparison.Ordinal) ||
                        !int.TryParse(n.AsSpan(2), out i)) continue;  // en0, en1, ...
                    // On iOS en0 to en2 are always skipped, so only en3 and above count as wired
                    // candidates.
                    if (ios && i < 3)   continue;
                    // When the port list could not be read, every macOS interface is skipped,
                    // leaving an empty snapshot marked not known.
                    if (macos && (macBuiltIn is null || macBuiltIn.Contains(n))) continue;
                    string ip = "";
                    // Only the first IPv4 address is kept; IPv6 is ignored, and a failure reading
                    // addresses leaves the adapter listed with an empty Ip.
                    try
                    {
                        foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                            if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                { ip = ua.Address.ToString(); break; }
                    }
                    catch { }
                    // Up comes from OperationalStatus alone, so an adapter without link is still
                    // listed, as NoLink.
                    found.Add(new Adapter(n, ni.OperationalStatus == OperationalStatus.Up, ip));
                }
            }
            catch { }
            // networksetup unavailable on the Mac: the result is not known.
            return new Snapshot(Known: !macos || macBuiltIn is not null, found);
        }

        /// <summary>
        /// Probe, then if a wired adapter is plugged in but not yet ready, keep
        /// probing at half-second cadence until it resolves or maxMs runs out.
        /// Blocks the caller's thread for at most about maxMs.
        /// </summary>
        public static Snapshot WaitForReady(int maxMs, Action<string>? log)
        {
            var s = Probe();
            // No waiting when the probe cannot tell, is already Ready, or sees no adapter; only
            // NoLink and NoAddress are polled.
            if (!s.Known || s.State == State.Ready || s.State == State.None) return s;
            // maxMs/1000 is integer division, so 2500 is shown as 2 s.
            log?.Invoke($"Direct cable: {s.Describe()} -- waiting up to {maxMs/1000} s for it to come up...");
            var sw = Stopwatch.StartNew();
            var lastState = s.State;
            // The deadline is checked before each sleep, so the last probe can land up to about
            // half a second after maxMs; with maxMs of 0 or less only the first probe runs.
            while (sw.ElapsedMilliseconds < maxMs)
            {
                Thread.Sleep(500);
                s = Probe();
                // Only transitions are logged, such as NoLink to NoAddress, not every poll.
                if (s.State != lastState)
                {
                    log?.Invoke("  after " + (sw.ElapsedMilliseconds/1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s: " + s.Describe());
                    lastState = s.State;
                }
                if (s.State == State.Ready) break;
            }
            // The last probe is returned, which may still be NoLink or NoAddress on timeout, or
            // None if the adapter disappeared meanwhile.
            return s;
        }

        /// The one-line, actionable restatement of a non-Ready state for the
        /// log (concrete, names the physical cause, says what to do).
        public static string Advice(Snapshot s)
        {
            // Not-known snapshots and the Ready and None states give an empty string.
            if (!s.Known) return "";
            switch (s.State)
            {
                case State.NoLink:
                    // Best is non-null here because NoLink requires at least one adapter.
                    return "The Ethernet adapter (" + s.Best!.Name + ") has no link from the car. The "
                         + "phone/Mac side is fine; the car has not switched its Ethernet on. Check: plug "
                         + "fully home in the OBD port, ignition ON, and that the cable powers the "
                         + "activation pin (8) -- an ENET/DoIP cable does, via ~510 ohm from pin 16. The "
                         + "adapter's own link LED staying dark confirms it is the car side.";
                // NoAddress implies an up adapter, which Best picks, so Best is non-null.
                case State.NoAddress:
                    // The wording depends on the OS this runs on, not on anything in the snapshot.
                    return OperatingSystem.IsIOS()
                        ? "The Ethernet adapter (" + s.Best!.Name + ") has a link to the car, but iOS has "
                          + "not given it an IP address, so the phone can hear the car but cannot talk to it. "
                          + "Fix it once in iOS: Settings > Ethernet > tap the adapter > Configure IP > Manual, "
                          + "IP Address 169.254.10.10, Subnet Mask 255.255.0.0, leave Router empty."
                        : "The Ethernet adapter (" + s.Best!.Name + ") has a link to the car but no IP address. "
                          + "Set it to DHCP in System Settings > Network (it then self-assigns 169.254.x.x "
                          + "after ~10 s), or give it 169.254.10.10 / 255.255.0.0 manually.";
                default: return "";
            }
        }

        /// <summary>
        /// The last parsed set of excluded device names and the TickCount64 value when it was read,
        /// shared by every probe.
        /// </summary>
        static System.Collections.Generic.HashSet<string>? _macBuiltIn;
        static long _macBuiltInAt;

        /// <summary>
        /// The Mac's excluded hardware ports, by BSD device name, via
        /// networksetup -listallhardwareports. Cached 10 s (it spawns a process).
        /// </summary>
        static System.Collections.Generic.HashSet<string>? MacBuiltInPorts()
        {
            long now = Environment.TickCount64;
            // Within 10000 ms of the last successful read the cached set is returned without
            // running the tool again.
            if (_macBuiltIn is not null && now - _macBuiltInAt < 10000) return _macBuiltIn;
            try
            {
                var psi = new ProcessStartInfo("/usr/sbin/networksetup", "-listallhardwareports")
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                // If no process started, the previous set, possibly null, is returned.
                if (p is null) return _macBuiltIn;
                // Output is read to the end before waiting, so the child cannot stall on a full
                // output pipe while WaitForExit waits.
                string outTxt = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                string port = "";
                // Each Device: line is paired with the most recent Hardware Port: line above it;
                // Hardware Port: Wi-Fi followed by Device: en0 adds en0.
                foreach (string raw in outTxt.Split('\n'))
                {
                    string ln = raw.Trim();
                    // 14 and 7 below are the lengths of the "Hardware Port:" and "Device:" labels
                    // they strip.
                    if (ln.StartsWith("Hardware Port:", StringComparison.Ordinal)) port = ln[14..].Trim();
                    else if (ln.StartsWith("Device:", StringComparison.Ordinal))
                    {
                        string dev = ln[7..].Trim();
                        // Wi-Fi, Thunderbolt ports, "Ethernet Adapter (...)" ports
                        // and bridges are excluded.
                        if (port == "Wi-Fi"
                            || port.StartsWith("Thunderbolt", StringComparison.Ordinal)
                            || port.StartsWith("Ethernet Adapter (", StringComparison.Ordinal)
                            || dev.StartsWith("bridge", StringComparison.Ordinal)) names.Add(dev);
                    }
                }
                // The cache changes only after a full parse; on any exception the old set and time
                // remain, so a failed run falls back to the previous result or null.
                _macBuiltIn = names; _macBuiltInAt = now;
            }
            catch { }
            return _macBuiltIn;
        }
    }
}
