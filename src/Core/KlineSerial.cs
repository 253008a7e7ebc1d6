/*
 * The K-line over a USB serial cable (10400 baud; the cable echoes every byte sent, so each send
 * reads its own echo back first), and the KWP2000 (ISO 14230) and ISO 9141-2 OBD-II links over it.
 * The ECU is woken by a fast init (a 25 ms low, 25 ms high wake-up pattern, then StartCommunication)
 * or by a 5-baud init of its address (sync byte 0x55, two key bytes, the inverted second key byte
 * back, the inverted address from the ECU). Double is KWP1281 first, then KWP2000: a module that
 * answers the first 5-baud init with the KW1281 key bytes has its blocks read and its dialogue
 * ended, then the second init wakes KWP2000. Auto tries fast, slow, then double. KWP2000 frames are
 * a format byte (0x80 | length), target, source, the data and an 8-bit sum checksum; ISO 9141-2
 * requests are 68 6A F1, the data and the checksum, answers 48 6B, the ECU's address, the data and
 * the checksum, with no length: a pause ends the frame.
 */
using System.IO.Ports;
using J2534.Logger;

namespace J2534RamLogger;

public enum KlineInit { Auto, Fast, Slow, Double }

/// <summary>The K-line as bytes: what the KW1281 block dialogue needs of a cable or a pass-thru box.</summary>
public interface IKlineBytes
{
    /// <summary>Sends the bytes; a cable reads its own echo back.</summary>
    void Write(byte[] data);
    /// <summary>Exactly <paramref name="n"/> bytes, or null when they don't come in time.</summary>
    byte[]? Read(int n, int timeoutMs);
}

/// <summary>A K-line whose inits the tester drives itself, bit by bit: the serial cable.</summary>
public interface IKline : IKlineBytes, IDisposable
{
    int Baud { set; }
    /// <summary>The fast-init wake-up pattern after the bus idled.</summary>
    void Wake();
    /// <summary>The address at 5 baud (start bit, 8 bits LSB first, stop bit) after the bus idled.</summary>
    void Address5Baud(byte address);
}

public sealed class SerialKline : IKline
{
    private readonly SerialPort _port;

    public SerialKline(string portName)
    {
        _port = new SerialPort(portName, 10400, Parity.None, 8, StopBits.One) { ReadTimeout = 300 };
        _port.Open();
    }

    public int Baud { set => _port.BaudRate = value; }

    public void Wake()
    {
        Thread.Sleep(300);                       // bus idle before the wake-up pattern
        _port.BreakState = true; Thread.Sleep(25);
        _port.BreakState = false; Thread.Sleep(25);
        _port.DiscardInBuffer();
    }

    public void Address5Baud(byte address)
    {
        Thread.Sleep(300);
        // A break holds the line low: the start bit, then each 0 bit.
        _port.BreakState = true; Thread.Sleep(200);
        for (int i = 0; i < 8; i++) { _port.BreakState = ((address >> i) & 1) == 0; Thread.Sleep(200); }
        _port.BreakState = false; Thread.Sleep(200);
        _port.DiscardInBuffer();
    }

    public void Write(byte[] data)
    {
        _port.Write(data, 0, data.Length);
        Read(data.Length, 500);                  // the cable's echo
    }

    public byte[]? Read(int n, int timeoutMs)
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

    public void Dispose() => _port.Dispose();
}

/// <summary>The 5-baud init's answer, as the tester reads it on a line it drives itself.</summary>
public static class KlineWake
{
    /// <summary>The key bytes of a KW1281 module (7-bit with parity: 0x01, 0x8A).</summary>
    public static bool IsKw1281(byte[]? keys) => keys is [0x01, 0x8A];

    /// <summary>Sends the address at 5 baud, reads the sync byte and the key bytes and sends the second key
    /// byte back inverted; the key bytes, or null when the module did not answer.</summary>
    public static byte[]? FiveBaud(IKline line, byte address)
    {
        line.Address5Baud(address);
        if (line.Read(3, 2000) is not [0x55, var kb1, var kb2]) return null;
        Thread.Sleep(30);                        // W4 before the inverted key byte
        line.Write([(byte)~kb2]);
        return [kb1, kb2];
    }

    /// <summary>Wakes the ECU as the bar's Init choice says (Auto: fast, slow, then double); an ISO 9141-2 ECU
    /// only by the 5-baud init. Each failed try goes to the log.</summary>
    public static bool Run(KlineInit init, bool iso9141, byte target, Func<bool> fast, Func<bool> slow, Func<bool> twice, Action<string>? log)
    {
        bool Try(string name, Func<bool> wake)
        {
            if (wake()) return true;
            log?.Invoke($"K-line {name} init: no answer from 0x{target:X2}.");
            return false;
        }
        return iso9141 ? Try("5-baud", slow) : init switch
        {
            KlineInit.Fast => Try("fast", fast),
            KlineInit.Slow => Try("slow", slow),
            KlineInit.Double => Try("double", twice),
            _ => Try("fast", fast) || Try("slow", slow) || Try("double", twice),
        };
    }

    /// <summary>The module's inverted address, the last step of a KWP2000 / ISO 9141 5-baud init.</summary>
    public static bool InvertedAddress(IKlineBytes line, byte address) => line.Read(1, 500) is [var inv] && inv == (byte)~address;
}

/// <summary>K-line frames: the sum checksum, and ISO 9141-2 OBD-II frames (a request's header and checksum, an
/// answer's data).</summary>
public static class KlineFrame
{
    public static byte Checksum(ReadOnlySpan<byte> b)
    {
        int sum = 0;
        foreach (var x in b) sum += x;
        return (byte)sum;
    }

    public static byte[] Iso9141(byte[] request)
    {
        byte[] f = [0x68, 0x6A, 0xF1, .. request, 0];
        f[^1] = Checksum(f.AsSpan(0, f.Length - 1));
        return f;
    }

    /// <summary>The data of an answer (48 6B, the ECU's address, the data, the checksum); null when the
    /// header or the checksum is wrong.</summary>
    public static byte[]? Iso9141Data(byte[]? frame) =>
        frame is [0x48, 0x6B, _, _, ..] && frame[^1] == Checksum(frame.AsSpan(0, frame.Length - 1)) ? frame[3..^1] : null;

    /// <summary>The next answer; the stored codes (mode 03, three codes a frame) come in as many frames as
    /// they need and are joined into one answer.</summary>
    public static byte[]? Iso9141Answer(Func<int, byte[]?> frame, int timeoutMs)
    {
        var first = Iso9141Data(frame(timeoutMs));
        if (first is not [0x43, ..]) return first;
        var all = new List<byte>(first);
        while (Iso9141Data(frame(100)) is [0x43, .. var more]) all.AddRange(more);
        return [.. all];
    }
}

public sealed class KlineSerialLink : IDiagLink
{
    private readonly IKline _line;
    private readonly byte _target, _tester;
    /// <summary>ISO 9141-2 OBD-II framing instead of KWP2000.</summary>
    public bool Iso9141 { get; }

    /// <summary>Wakes the ECU at <paramref name="target"/>: an ISO 9141-2 ECU by a 5-baud init, a KWP2000 one as
    /// <paramref name="init"/> says; each failed try goes to <paramref name="log"/>.</summary>
    public KlineSerialLink(IKline line, byte target, byte tester, KlineInit init, bool iso9141, Action<string>? log = null)
    {
        _line = line;
        _target = target; _tester = tester;
        Iso9141 = iso9141;
        if (!KlineWake.Run(init, iso9141, target, FastInit, SlowInit, DoubleInit, log))
        {
            _line.Dispose();
            throw new IOException($"The ECU at address 0x{target:X2} did not answer the K-line init.");
        }
    }

    private bool FastInit()
    {
        _line.Wake();
        Send([0x81]);
        return Receive(300) is [0xC1, ..];
    }

    private bool SlowInit() => KlineWake.FiveBaud(_line, _target) != null && KlineWake.InvertedAddress(_line, _target);

    private bool DoubleInit()
    {
        var keys = KlineWake.FiveBaud(_line, _target);
        if (!KlineWake.IsKw1281(keys)) return keys != null && KlineWake.InvertedAddress(_line, _target);
        new Kw1281Link(_line, false).EndDialogue();
        return SlowInit();
    }

    public void Send(byte[] request)
    {
        if (Iso9141) { _line.Write(KlineFrame.Iso9141(request)); return; }
        byte[] f = [(byte)(0x80 | request.Length), _target, _tester, .. request, 0];
        f[^1] = KlineFrame.Checksum(f.AsSpan(0, f.Length - 1));
        _line.Write(f);
    }

    public byte[]? Receive(int timeoutMs)
    {
        if (Iso9141) return KlineFrame.Iso9141Answer(IsoFrame, timeoutMs);
        var head = _line.Read(3, timeoutMs);
        if (head == null) return null;
        int len = head[0] & 0x3F;
        if (len == 0) len = _line.Read(1, 100)?[0] ?? 0;
        var rest = _line.Read(len + 1, 200);
        return rest?[..len];
    }

    /// <summary>One ISO 9141-2 frame: its header, then bytes until a pause longer than the ECU leaves between
    /// two bytes (at most 7 data bytes and the checksum).</summary>
    private byte[]? IsoFrame(int timeoutMs)
    {
        if (_line.Read(3, timeoutMs) is not { } f) return null;
        for (int i = 0; i < 8 && _line.Read(1, 25) is [var b]; i++) f = [.. f, b];
        return f;
    }

    public void Dispose() => _line.Dispose();
}
