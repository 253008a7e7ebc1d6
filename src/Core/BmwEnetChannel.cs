/*
 * BMW ENET: UDS over HSFZ. The gateway answers a vehicle identification datagram on UDP 6811, and
 * a TCP 6801 session carries diagnostic messages. A frame is a 4-byte big-endian payload length,
 * a 2-byte control word and the payload; a diagnostic message (control 0x0001) is the source
 * address, the target address and the UDS bytes, and the gateway acknowledges each request with
 * control 0x0002 before the reply. The discovery datagram goes to the "EnetDiscoveryAddress"
 * setting (the limited broadcast address unless set).
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using J2534RamLogger.Avalonia.Services;

namespace J2534.Logger;

public static class BmwEnetChannel
{
    public const int Port = 6801;
    public const int DiscoveryPort = 6811;
    public const byte TesterAddress = 0xF4;

    public sealed class Gateway
    {
        public string Ip { get; init; } = "";
        public string Ident { get; init; } = "";
        public override string ToString() => $"{Ip}  {Ident}";
    }

    public static byte[] Frame(ushort control, ReadOnlySpan<byte> payload)
    {
        var f = new byte[6 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(f, (uint)payload.Length);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(4), control);
        payload.CopyTo(f.AsSpan(6));
        return f;
    }

    /// <summary>Asks for vehicle identification and returns the first gateway that answers, or null.</summary>
    public static Gateway? Discover(int timeoutMs, Action<string> log)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var to = IPAddress.TryParse(AppSettings.GetString("EnetDiscoveryAddress", ""), out var a) ? a : IPAddress.Broadcast;
        log($"vehicle identification → {to}:{DiscoveryPort}");
        udp.Send(Frame(0x0011, []), new IPEndPoint(to, DiscoveryPort));
        var t = udp.ReceiveAsync();
        if (!t.Wait(timeoutMs)) return null;
        var buf = t.Result.Buffer;
        return new Gateway
        {
            Ip = t.Result.RemoteEndPoint.Address.ToString(),
            Ident = buf.Length > 6 ? Encoding.ASCII.GetString(buf, 6, buf.Length - 6) : "",
        };
    }

    public sealed class Session(string host, byte target, int timeoutMs = 3000)
        : TcpFrameLink(host, Port, 6, h => (int)BinaryPrimitives.ReadUInt32BigEndian(h), timeoutMs,
            () => new CableLinkException(CableLinkProblem.NoGateway, $"No BMW gateway answered at {host}:{Port}."))
    {
        public byte Target { get; set; } = target;

        public override void Send(byte[] request)
            => Write(Frame(0x0001, [TesterAddress, Target, .. request]));

        public override byte[]? Receive(int timeoutMs)
        {
            var until = Environment.TickCount64 + timeoutMs;
            while (Take((int)Math.Max(0, until - Environment.TickCount64)) is { } f)
            {
                // Skips the gateway's acknowledgements; a reply comes from the target to the tester.
                if (BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(4)) == 0x0001 && f.Length > 8 && f[7] == TesterAddress)
                    return f[8..];
            }
            return null;
        }
    }
}
