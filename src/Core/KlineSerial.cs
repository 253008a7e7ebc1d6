/*
 * KWP2000 (ISO 14230) over a USB serial K-line cable. The cable echoes every byte sent, so each
 * send reads its own echo back first. The ECU is woken by a fast init (a 25 ms low, 25 ms high
 * wake-up pattern, then StartCommunication) or by a 5-baud slow init of its address (sync byte 0x55,
 * two key bytes, the inverted second key byte back, the inverted address from the ECU). Frames are
 * a format byte (0x80 | length), target, source, the data and an 8-bit sum checksum.
 */
using System.IO.Ports;
using J2534.Logger;

namespace J2534RamLogger;

public enum KlineInit { Auto, Fast, Slow, Double }

public sealed class KlineSerialLink : IDiagLink
{
    private readonly SerialPort _port;
    private readonly byte _target, _tester;

    public KlineSerialLink(string portName, byte target, byte tester, KlineInit init)
    {
        _target = target; _tester = tester;
        _port = new SerialPort(portName, 10400, Parity.None, 8, StopBits.One) { ReadTimeout = 300 };
        _port.Open();
        bool ok = init switch
        {
            KlineInit.Fast => FastInit(),
            KlineInit.Slow => SlowInit(),
            KlineInit.Double => SlowInit() || SlowInit(),
            _ => FastInit() || SlowInit() || SlowInit(),
        };
        if (!ok)
        {
            _port.Dispose();
            throw new IOException($"The ECU at address 0x{target:X2} did not answer the K-line init.");
        }
    }

    private bool FastInit()
    {
        Thread.Sleep(300);                       // bus idle before the wake-up pattern
        _port.BreakState = true; Thread.Sleep(25);
        _port.BreakState = false; Thread.Sleep(25);
        _port.DiscardInBuffer();
        Send([0x81]);
        return Receive(300) is [0xC1, ..];
    }

    private bool SlowInit()
    {
        Thread.Sleep(300);
        // 5 baud: start bit, 8 address bits LSB first, stop bit; a break holds the line low.
        _port.BreakState = true; Thread.Sleep(200);
        for (int i = 0; i < 8; i++) { _port.BreakState = ((_target >> i) & 1) == 0; Thread.Sleep(200); }
        _port.BreakState = false; Thread.Sleep(200);
        _port.DiscardInBuffer();
        var b = ReadBytes(3, 2000);
        if (b is not [0x55, _, var kb2]) return false;
        Thread.Sleep(30);
        Write([(byte)~kb2]);
        return ReadBytes(1, 500) is [var inv] && inv == (byte)~_target;
    }

    private void Write(byte[] data)
    {
        _port.Write(data, 0, data.Length);
        ReadBytes(data.Length, 500);             // the cable's echo
    }

    private byte[]? ReadBytes(int n, int timeoutMs)
    {
        var buf = new byte[n];
        int got = 0;
        var until = Environment.TickCount64 + timeoutMs;
        while (got < n && Environment.TickCount64 < until)
        {
            try { got += _port.Read(buf, got, n - got); }
            catch (TimeoutException) { }
        }
        return got == n ? buf : null;
    }

    public void Send(byte[] request)
    {
        byte[] f = [(byte)(0x80 | request.Length), _target, _tester, .. request, 0];
        f[^1] = (byte)f[..^1].Sum(x => (int)x);
        Write(f);
    }

    public byte[]? Receive(int timeoutMs)
    {
        var head = ReadBytes(3, timeoutMs);
        if (head == null) return null;
        int len = head[0] & 0x3F;
        if (len == 0) len = ReadBytes(1, 100)?[0] ?? 0;
        var rest = ReadBytes(len + 1, 200);
        return rest?[..len];
    }

    public void Dispose() => _port.Dispose();
}
