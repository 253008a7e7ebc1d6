/*
 * Stand-in for the vehicle, which can't be had here: its DoIP entity, its BMW ENET (HSFZ) gateway and
 * the diagnostic modules behind them, all on 127.0.0.1. The modules and their state come from a vehicle
 * file (see Vehicle.cs); each answers UDS from that state and keeps what is written to it.
 *
 *   dotnet run --project stubs/EcuSim -- stubs/EcuSim/vehicle.json      (runs until killed)
 *
 *   DoIP: UDP 13400 vehicle identification, TCP 13400 routing activation, alive check, diagnostic messages
 *         (functional to 0xE400, and to the CAN functional ids 0x700 / 0x7DF given as the target address).
 *   HSFZ: TCP 6801 diagnostic messages and alive check, UDP 6811 vehicle identification.
 * Tests start it in-process: `using var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "vehicle.json"));`
 * (the sample file is copied to the output) and look at `sim.Vehicle` afterwards. Ports are fixed: one sim at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EcuSim;

public sealed class Sim : IDisposable
{
    public const int DoIpPort = 13400, HsfzPort = 6801, HsfzUdpPort = 6811;
    private const ushort Functional = 0xE400;
    private static readonly byte[] Mac = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55];

    /// <summary>The live state: modules, DIDs, DTC lists and memory, as the requests left them.</summary>
    public Vehicle Vehicle { get; }
    private readonly TcpListener _doip = new(IPAddress.Loopback, DoIpPort), _hsfz = new(IPAddress.Loopback, HsfzPort);
    private readonly UdpClient _doipUdp = null!, _hsfzUdp = null!;
    private readonly List<TcpClient> _clients = [];
    private volatile bool _disposed;

    public Sim(string vehicleFile)
    {
        Vehicle = Vehicle.Load(vehicleFile);
        // A sim started right after another finds the ports still held by closing connections for a moment.
        for (int tries = 0; ; tries++)
        {
            try
            {
                foreach (var l in new[] { _doip, _hsfz }) l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _doip.Start();
                _hsfz.Start();
                _doipUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, DoIpPort));
                _hsfzUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, HsfzUdpPort));
                break;
            }
            catch (SocketException) when (tries < 30)
            {
                _doip.Stop(); _hsfz.Stop(); _doipUdp?.Dispose();
                Thread.Sleep(100);
            }
        }
        // On the thread pool, so a caller's UI thread that waits for an answer never holds the sim up.
        _ = Task.Run(() => AcceptAsync(_doip, ServeDoIpAsync));
        _ = Task.Run(() => AcceptAsync(_hsfz, ServeHsfzAsync));
        _ = Task.Run(() => DatagramsAsync(_doipUdp, DoIpIdentify));
        _ = Task.Run(() => DatagramsAsync(_hsfzUdp, HsfzIdentify));
    }

    // ---- DoIP (ISO 13400-2): version 02, inverse FD, type(2), length(4), payload ----

    private static byte[] DoIpFrame(int type, byte[] p) =>
        [0x02, 0xFD, (byte)(type >> 8), (byte)type, .. Be32(p.Length), .. p];

    /// <summary>Vehicle identification request (0x0001) -> vehicle announcement (0x0004).</summary>
    private byte[]? DoIpIdentify(byte[] d) => d.Length >= 8 && U16(d, 2) == 0x0001
        ? DoIpFrame(0x0004, [.. Encoding.ASCII.GetBytes(Vehicle.Vin), .. Be16(Vehicle.GatewayAddress), .. Mac, .. Mac, 0x00, 0x00])
        : null;

    private async Task ServeDoIpAsync(NetworkStream s)
    {
        int tester = 0x0E00;
        while (true)
        {
            var head = await ReadAsync(s, 8);
            int type = U16(head, 2);
            var p = await ReadAsync(s, (int)U32(head, 4));
            switch (type)
            {
                case 0x0005: // routing activation: always granted (0x10)
                    tester = U16(p, 0);
                    await s.WriteAsync(DoIpFrame(0x0006, [.. Be16(tester), .. Be16(Vehicle.GatewayAddress), 0x10, 0, 0, 0, 0]));
                    break;
                case 0x0007: // alive check -> response carrying the tester's address
                    await s.WriteAsync(DoIpFrame(0x0008, Be16(tester)));
                    break;
                case 0x8001:
                    int src = U16(p, 0), dst = U16(p, 2);
                    var targets = Vehicle.Modules.Where(m => dst is Functional or 0x0700 or 0x07DF || m.DoIp == dst).ToList();
                    byte[] ends = [.. Be16(dst), .. Be16(src)];
                    if (targets.Count == 0) { await s.WriteAsync(DoIpFrame(0x8003, [.. ends, 0x03])); break; }
                    await s.WriteAsync(DoIpFrame(0x8002, [.. ends, 0x00]));
                    foreach (var m in targets)
                        foreach (var r in m.Handle(p[4..]))
                            await SendAsync(s, DoIpFrame(0x8001, [.. Be16(m.DoIp), .. Be16(src), .. r]), r);
                    break;
            }
        }
    }

    // ---- HSFZ (BMW ENET): length(4), control(2), payload; diagnostic payload = src(1), dst(1), UDS ----

    private static byte[] HsfzFrame(int control, byte[] p) => [.. Be32(p.Length), .. Be16(control), .. p];

    /// <summary>Vehicle identification (control 0x0011) -> the gateway's DIAGADR/MAC/VIN string.</summary>
    private byte[]? HsfzIdentify(byte[] d) => d.Length >= 6 && U16(d, 4) == 0x0011
        ? HsfzFrame(0x0011, Encoding.ASCII.GetBytes($"DIAGADR{Vehicle.HsfzGateway:X2}BMWMAC{Convert.ToHexString(Mac)}BMWVIN{Vehicle.Vin}"))
        : null;

    private async Task ServeHsfzAsync(NetworkStream s)
    {
        while (true)
        {
            var head = await ReadAsync(s, 6);
            int control = U16(head, 4);
            var p = await ReadAsync(s, (int)U32(head, 0));
            if (control == 0x0012)
                await s.WriteAsync(HsfzFrame(0x0013, [Vehicle.HsfzGateway]));
            else if (control == 0x0001 && p.Length >= 2)
            {
                // The gateway acknowledges with the request's first bytes, then the module answers
                // (no module answers an unknown address).
                await s.WriteAsync(HsfzFrame(0x0002, p[..Math.Min(p.Length, 6)]));
                foreach (var m in Vehicle.Modules.Where(m => m.Hsfz == p[1]))
                    foreach (var r in m.Handle(p[2..]))
                        await SendAsync(s, HsfzFrame(0x0001, [p[1], p[0], .. r]), r);
            }
        }
    }

    // ---- sockets ----

    /// <summary>Sends one reply; after a "response pending" (7F xx 78) the module takes a moment.</summary>
    private static async Task SendAsync(NetworkStream s, byte[] frame, byte[] uds)
    {
        await s.WriteAsync(frame);
        if (uds is [0x7F, _, 0x78]) await Task.Delay(50);
    }

    private async Task AcceptAsync(TcpListener listener, Func<NetworkStream, Task> serve)
    {
        while (!_disposed)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            if (_disposed) { c.Dispose(); return; }
            lock (_clients) _clients.Add(c);
            _ = Task.Run(async () =>
            {
                // Ends when the client disconnects (the read throws) or the sim is disposed.
                try { await serve(c.GetStream()); }
                catch { }
                finally { lock (_clients) _clients.Remove(c); c.Dispose(); }
            });
        }
    }

    private async Task DatagramsAsync(UdpClient u, Func<byte[], byte[]?> answer)
    {
        while (!_disposed)
        {
            try
            {
                var r = await u.ReceiveAsync();
                if (answer(r.Buffer) is { } reply) await u.SendAsync(reply, r.RemoteEndPoint);
            }
            catch { }
        }
    }

    private static async Task<byte[]> ReadAsync(NetworkStream s, int n)
    {
        var b = new byte[n];
        await s.ReadExactlyAsync(b);
        return b;
    }

    private static int U16(byte[] b, int at) => b[at] << 8 | b[at + 1];
    private static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
    private static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] Be32(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    public void Dispose()
    {
        _disposed = true;
        _doip.Stop();
        _hsfz.Stop();
        _doipUdp.Dispose();
        _hsfzUdp.Dispose();
        lock (_clients) foreach (var c in _clients.ToList()) c.Dispose();
    }

    public static void Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: EcuSim <vehicle.json>"); Environment.Exit(2); }
        using var sim = new Sim(args[0]);
        Console.WriteLine($"Vehicle stand-in {sim.Vehicle.Vin}: DoIP 127.0.0.1:{DoIpPort}, HSFZ 127.0.0.1:{HsfzPort} (UDP {HsfzUdpPort}); "
            + string.Join(", ", sim.Vehicle.Modules.Select(m => m.Name)));
        Thread.Sleep(Timeout.Infinite);
    }
}
