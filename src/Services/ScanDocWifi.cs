/*
 * Finds a host on a private IPv4 subnet that accepts TCP connections on a fixed port, and keeps
 * its address behind a property that never waits for the search. Reading DiscoveredIp returns the
 * cached value at once and, when the cache is stale, starts one background discovery under the
 * shared lock. Discovery collects private addresses and gateways from interfaces that are up. It
 * then probes the gateways first, next the listed defaults inside a local prefix, and last every
 * host of each prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Services;

public static class ScanDocWifi
{
    public const int Port = 53983;
    private static string? _ip;
    private static long _at;
    private static bool _running;
    private static readonly object _lk = new();

    public static string? DiscoveredIp // LAN IP when needed; never blocks UI
    {
        get
        {
            var now = Environment.TickCount64;
            lock (_lk)
            {
                // An empty cache goes stale after 3 s and a found address after 30 s; _at of 0
                // means no run has finished yet.
                long window = _ip == null ? 3000 : 30000;
                if (!_running && (_at == 0 || now - _at > window))
                {
                    // Set under the lock before starting, so concurrent reads launch at most one
                    // discovery; only the background task clears it.
                    _running = true;
                    KickRefresh();
                }
                return _ip;
            }
        }
    }

    public static bool OnItsNetwork() => DiscoveredIp != null;

    private static void KickRefresh()
    {
        Task.Run(() =>
        {
            string? found = null;
            // Any exception counts as not found, so a failed run clears the cached address and the
            // shorter 3 s window applies.
            try { found = DiscoverBlocking(); } catch { }
            lock (_lk) { _ip = found; _at = Environment.TickCount64; _running = false; }
        });
    }

    private static string? DiscoverBlocking()
    {
        List<string> gws = [];
        List<string> pfx = [];
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var props = nic.GetIPProperties();
                bool onIt = false;
                foreach (var u in props.UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var a = u.Address.ToString();
                    if (!IsPrivate(a)) continue;
                    onIt = true;
                    var dot = a.LastIndexOf('.');
                    if (dot > 0) { var p = a[..(dot + 1)]; if (!pfx.Contains(p)) pfx.Add(p); }
                }
                // Gateways are taken only from interfaces that hold a private IPv4 address.
                if (!onIt) continue;
                foreach (var g in props.GatewayAddresses)
                {
                    if (g.Address == null || g.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var a = g.Address.ToString();
                    if (a != "0.0.0.0" && IsPrivate(a) && !gws.Contains(a)) gws.Add(a);
                }
            }
        }
        catch { }
        foreach (var ip in gws) if (Probe(ip)) return ip;
        foreach (var d in VendorDefaults) if (pfx.Any(p => d.StartsWith(p, StringComparison.Ordinal)) && Probe(d)) return d;
        foreach (var p in pfx) { var s = Sweep(p); if (s != null) return s; }
        return null;
    }

    private static bool IsPrivate(string ip) =>
        ip.StartsWith("192.168.", StringComparison.Ordinal) || ip.StartsWith("10.", StringComparison.Ordinal) || Regex.IsMatch(ip, @"^172\.(1[6-9]|2\d|3[01])\.");

    private static bool Probe(string ip, int timeoutMs = 300)
    {
        try
        {
            if (!System.Net.IPAddress.TryParse(ip, out var addr)) return false;
            using var cli = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            using var cts = new CancellationTokenSource(timeoutMs);
            // The token cancels the connect after timeoutMs; cancellation, refusal or an
            // unreachable host all end in the catch as false.
            try { cli.ConnectAsync(addr, Port, cts.Token).AsTask().Wait(); } catch { return false; }
            return cli.Connected;
        }
        catch { return false; }
    }

    private static readonly string[] VendorDefaults = { "192.168.12.3", "192.168.1.3" };

    private static string? Sweep(string prefix)
    {
        string? found = null;
        using var sem = new SemaphoreSlim(32);
        var tasks = new List<Task>();
        // Once a hit is recorded, no more addresses are queued; Wait blocks while 32 probes are in
        // flight.
        for (int i = 1; i <= 254 && found == null; i++)
        {
            var ip = prefix + i.ToString();
            sem.Wait();
            tasks.Add(Task.Run(() =>
            {
                // CompareExchange keeps the first responder when several hosts answer.
                try { if (found == null && Probe(ip, 250)) Interlocked.CompareExchange(ref found, ip, null); }
                finally { sem.Release(); }
            }));
        }
        // Waits at most 3 s for probes still running, then returns whatever has been recorded.
        try { Task.WaitAll(tasks.ToArray(), 3000); } catch { }
        return found;
    }
}
