/*
 * UDS over IP (ISO 13400): vehicle discovery over UDP 13400, and a TCP 13400 session that
 * activates routing and then carries diagnostic messages to one logical address at a time. Every
 * frame is a generic header (version 0x02, its inverse, a 2-byte payload type and a 4-byte length,
 * big-endian) and its payload. The discovery request goes to the "DoIpDiscoveryAddress" setting
 * (the limited broadcast address unless set).
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using J2534RamLogger.Avalonia.Services;

namespace J2534.Logger;

/// <summary>One link to the car that carries UDS requests to the current target.</summary>
public interface IDiagLink : IDisposable
{
    void Send(byte[] request);
    /// <summary>The next reply from the target, or null when none comes in time.</summary>
    byte[]? Receive(int timeoutMs);
}

/// <summary>A DoIP entity that answered discovery.</summary>
public sealed class DoIpVehicle
{
    public string? Ip { get; init; }
    public ushort LogicalAddress { get; init; }
    public string Vin { get; init; } = "";
    public override string ToString() => $"{Ip}  VIN {Vin}  logical 0x{LogicalAddress:X4}";
}

public static class DoIp
{
    public const int Port = 13400;
    public const ushort TesterAddress = 0x0E80;
    public const ushort FunctionalAddress = 0xE400;

    public static byte[] Frame(ushort type, ReadOnlySpan<byte> payload)
    {
        var f = new byte[8 + payload.Length];
        f[0] = 0x02; f[1] = 0xFD;
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(2), type);
        BinaryPrimitives.WriteUInt32BigEndian(f.AsSpan(4), (uint)payload.Length);
        payload.CopyTo(f.AsSpan(8));
        return f;
    }

    private static IPAddress DiscoveryAddress()
        => IPAddress.TryParse(AppSettings.GetString("DoIpDiscoveryAddress", ""), out var a) ? a : IPAddress.Broadcast;

    /// <summary>Asks for vehicle identification and returns the first entity that answers, or null.</summary>
    public static DoIpVehicle? Discover(int timeoutMs, Action<string> log)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var target = new IPEndPoint(DiscoveryAddress(), Port);
        log($"vehicle identification request → {target}");
        udp.Send(Frame(0x0001, []), target);
        var until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until)
        {
            var t = udp.ReceiveAsync();
            if (!t.Wait((int)Math.Max(1, until - Environment.TickCount64))) break;
            var (buf, from) = (t.Result.Buffer, t.Result.RemoteEndPoint);
            if (buf.Length < 8 + 19 || BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(2)) != 0x0004) continue;
            return new DoIpVehicle
            {
                Ip = from.Address.ToString(),
                Vin = Encoding.ASCII.GetString(buf, 8, 17),
                LogicalAddress = BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(25)),
            };
        }
        return null;
    }

    /// <summary>The IPv4 addresses of this machine's up interfaces, for the log.</summary>
    public static string LocalIpv4Info()
    {
        var parts = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => $"{n.Name} {a.Address}"));
        var s = string.Join(", ", parts);
        return s.Length > 0 ? s : "(none up)";
    }

    /// <summary>A TCP session with routing activated; requests go to <see cref="Target"/>.</summary>
    public sealed class Session : TcpFrameLink
    {
        public ushort Target { get; set; }
        public ushort EntityAddress { get; }

        public Session(string host, ushort target, int timeoutMs = 3000)
            : base(host, Port, 8, h => (int)BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(4)), timeoutMs,
                   () => new CableLinkException(CableLinkProblem.NoGateway, $"No DoIP gateway answered at {host}:{Port}."))
        {
            Target = target;
            var act = new byte[7];
            BinaryPrimitives.WriteUInt16BigEndian(act, TesterAddress);
            Write(Frame(0x0005, act));
            var r = Take(timeoutMs);
            if (r == null || Type(r) != 0x0006 || r.Length < 13)
                throw new CableLinkException(CableLinkProblem.NoGateway, "The DoIP gateway did not answer the routing activation.");
            if (r[12] != 0x10)
                throw new InvalidOperationException($"DoIP routing activation refused (code 0x{r[12]:X2}).");
            EntityAddress = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(10));
        }

        private static ushort Type(byte[] f) => BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(2));

        public override void Send(byte[] request)
        {
            var p = new byte[4 + request.Length];
            BinaryPrimitives.WriteUInt16BigEndian(p, TesterAddress);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), Target);
            request.CopyTo(p, 4);
            Write(Frame(0x8001, p));
        }

        public override byte[]? Receive(int timeoutMs)
        {
            var until = Environment.TickCount64 + timeoutMs;
            while (Take((int)Math.Max(0, until - Environment.TickCount64)) is { } f)
            {
                switch (Type(f))
                {
                    case 0x8003: return null;                 // NACK: no such target behind the gateway
                    case 0x0007:
                        var a = new byte[2];
                        BinaryPrimitives.WriteUInt16BigEndian(a, TesterAddress);
                        Write(Frame(0x0008, a));
                        break;
                    case 0x8001 when f.Length > 12: return f[12..];
                }
            }
            return null;
        }
    }
}

/// <summary>
/// A TCP link whose frames carry their payload length in a fixed header. A reader thread queues
/// every whole frame (header included) as it arrives; <see cref="Take"/> waits for the next one.
/// </summary>
public abstract class TcpFrameLink : IDiagLink
{
    private readonly TcpClient _tcp = new();
    private readonly NetworkStream _s;
    private readonly System.Collections.Concurrent.BlockingCollection<byte[]> _frames = new();

    protected TcpFrameLink(string host, int port, int headerLen, Func<byte[], int> payloadLen, int timeoutMs, Func<Exception> noAnswer)
    {
        try
        {
            if (!_tcp.ConnectAsync(host, port).Wait(timeoutMs)) throw noAnswer();
        }
        catch (AggregateException) { throw noAnswer(); }
        _s = _tcp.GetStream();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var head = new byte[headerLen];
                    _s.ReadExactly(head);
                    var frame = new byte[headerLen + payloadLen(head)];
                    head.CopyTo(frame, 0);
                    _s.ReadExactly(frame, headerLen, frame.Length - headerLen);
                    _frames.Add(frame);
                }
            }
            catch { _frames.CompleteAdding(); }
        }) { IsBackground = true, Name = "link reader" }.Start();
    }

    public bool Open => !_frames.IsAddingCompleted;

    protected void Write(byte[] frame)
    {
        if (!Open) throw new IOException("The connection to the car was closed.");
        _s.Write(frame);
    }

    protected byte[]? Take(int timeoutMs)
    {
        try { return _frames.TryTake(out var f, timeoutMs) ? f : null; }
        catch (InvalidOperationException) { return null; }
    }

    public abstract void Send(byte[] request);
    public abstract byte[]? Receive(int timeoutMs);

    public void Dispose() => _tcp.Dispose();
}
