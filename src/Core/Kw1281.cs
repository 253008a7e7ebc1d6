/*
 * KW1281, the VAG K-line block dialogue, after the module answered a 5-baud init of its address with
 * the key bytes 01 8A. A block is its length (the bytes after it), a counter, a title, the data and
 * the end byte 0x03; the receiver answers every byte but the end byte with its complement, and the
 * sender waits for it before the next byte. The two sides take turns, one block each: the module
 * first sends its identification blocks (title F6, ASCII), each answered with an ACK block (09), and
 * ends with an ACK of its own; from then on the tester sends a request, the module answers with its
 * blocks and an ACK, and an idle tester sends ACK blocks to keep the dialogue alive. The link carries
 * the KWP2000 requests the pages send: 18 reads the fault codes (07, answered FC blocks of three
 * bytes a code: the VAG fault number and its status; FF FF 88 is "no fault"), 14 clears them (05),
 * 21 reads a measuring block (29 group, answered E7 with four formula-typed values) and 3E is an ACK.
 */
using J2534.Logger;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger;

public sealed class Kw1281Link : IDiagLink
{
    const byte Ack = 0x09, Nak = 0x0A, Ascii = 0xF6, End = 0x06, BlockEnd = 0x03;
    const byte ClearFaults = 0x05, GetFaults = 0x07, Faults = 0xFC, GroupRead = 0x29, GroupData = 0xE7;

    private readonly IKlineBytes _line;
    private readonly object _lk = new();
    private readonly Timer? _keepAlive;
    private byte _counter;
    private byte[]? _reply;
    private long _lastBlock;

    /// <summary>What the identification blocks said.</summary>
    public KwpIdentity Ident { get; }
    /// <summary>False once the module stopped answering.</summary>
    public bool Open { get; private set; } = true;

    /// <summary>Wakes the module at <paramref name="address"/> with a 5-baud init (at 10400 baud, else 9600) and
    /// reads its identification.</summary>
    public static Kw1281Link Connect(IKline line, byte address)
    {
        try
        {
            foreach (var baud in new[] { 10400, 9600 })
            {
                line.Baud = baud;
                if (KlineWake.IsKw1281(KlineWake.FiveBaud(line, address))) return new Kw1281Link(line, true);
            }
            throw new IOException($"The module at address 0x{address:X2} did not answer the KW1281 init.");
        }
        catch
        {
            line.Dispose();
            throw;
        }
    }

    /// <summary>Takes over after the init: reads the identification blocks up to the module's ACK.</summary>
    public Kw1281Link(IKlineBytes line, bool keepAlive)
    {
        _line = line;
        var blocks = ReadUntilAck() ?? throw new IOException("The module sent no KW1281 blocks after the init.");
        var text = blocks.Where(b => b.Title == Ascii).Select(b => new string(b.Data.Select(x => (char)(x & 0x7F)).ToArray()).Trim());
        Ident = new KwpIdentity(string.Join(" ", text.Where(t => t.Length > 0)), "", "01 8A", true);
        if (keepAlive) _keepAlive = new Timer(_ => KeepAlive(), null, 500, 500);
    }

    private byte[] ReadByte(int timeoutMs) => _line.Read(1, timeoutMs) ?? throw new IOException("The KW1281 module stopped sending.");

    /// <summary>One block of the module, every byte but the end byte answered with its complement.</summary>
    private (byte Title, byte[] Data) ReadBlock()
    {
        var block = new List<byte>();
        int len = 1;
        while (block.Count < len)
        {
            var b = ReadByte(block.Count == 0 ? 1000 : 100)[0];
            block.Add(b);
            _line.Write([(byte)~b]);
            if (block.Count == 1) len = b;
        }
        if (len < 3 || ReadByte(100)[0] != BlockEnd) throw new IOException("A KW1281 block did not end as it should.");
        _counter = block[1];
        _lastBlock = Environment.TickCount64;
        return (block[2], block.Skip(3).ToArray());
    }

    /// <summary>One block of the tester, each byte sent once its predecessor's complement came back.</summary>
    private void WriteBlock(byte title, byte[] data)
    {
        foreach (var b in (byte[])[(byte)(data.Length + 3), ++_counter, title, .. data])
        {
            _line.Write([b]);
            if (ReadByte(100)[0] != (byte)~b) throw new IOException("The KW1281 module did not acknowledge a byte.");
        }
        _line.Write([BlockEnd]);
        _lastBlock = Environment.TickCount64;
    }

    /// <summary>The module's blocks, each answered with an ACK, up to its own ACK; null when it stopped.</summary>
    private List<(byte Title, byte[] Data)>? ReadUntilAck()
    {
        var got = new List<(byte, byte[])>();
        try
        {
            for (var b = ReadBlock(); b.Title != Ack; b = ReadBlock())
            {
                got.Add(b);
                WriteBlock(Ack, []);
            }
            return got;
        }
        catch (IOException) { Open = false; return null; }
    }

    private List<(byte Title, byte[] Data)>? Exchange(byte title, byte[] data)
    {
        try { WriteBlock(title, data); }
        catch (IOException) { Open = false; return null; }
        return ReadUntilAck();
    }

    public void Send(byte[] request)
    {
        lock (_lk)
        {
            byte[]? ask = request switch
            {
                [0x18, ..] => [GetFaults],
                [0x14, ..] => [ClearFaults],
                [0x21, var group] => [GroupRead, group],
                [0x3E, ..] => [Ack],
                _ => null,
            };
            if (ask == null) { _reply = [0x7F, request[0], 0x11]; return; }
            var blocks = Exchange(ask[0], ask[1..]) ?? throw new IOException("The KW1281 module stopped answering.");
            _reply = blocks.Any(b => b.Title == Nak) ? [0x7F, request[0], 0x31] : request[0] switch
            {
                0x18 => Codes(blocks),
                0x21 when blocks.FirstOrDefault(b => b.Title == GroupData).Data is { } values => [0x61, request[1], .. values],
                0x21 => [0x7F, 0x21, 0x31],
                _ => [(byte)(request[0] + 0x40)],
            };
        }
    }

    /// <summary>58, the count, then per code its number and a KWP2000 status: intermittent for a sporadic fault
    /// (bit 7 of its VAG status), else present.</summary>
    private static byte[] Codes(List<(byte Title, byte[] Data)> blocks)
    {
        var codes = blocks.Where(b => b.Title == Faults).SelectMany(b => b.Data.Chunk(3))
            .Where(c => c.Length == 3 && c is not [0xFF, 0xFF, _]).ToList();
        return [0x58, (byte)codes.Count, .. codes.SelectMany(c => new[] { c[0], c[1], (byte)((c[2] & 0x80) != 0 ? 0x40 : 0x60) })];
    }

    public byte[]? Receive(int timeoutMs)
    {
        lock (_lk)
        {
            var r = _reply;
            _reply = null;
            return r;
        }
    }

    /// <summary>An ACK exchange when nothing else was said for a while, so the module keeps the dialogue.</summary>
    private void KeepAlive()
    {
        if (!Monitor.TryEnter(_lk)) return;
        try
        {
            if (Open && Environment.TickCount64 - _lastBlock > 400) Exchange(Ack, []);
        }
        finally { Monitor.Exit(_lk); }
    }

    /// <summary>Ends the dialogue (end-output block); the module goes quiet.</summary>
    public void EndDialogue()
    {
        lock (_lk)
        {
            try { if (Open) WriteBlock(End, []); }
            catch (IOException) { }
            Open = false;
        }
    }

    public void Dispose()
    {
        _keepAlive?.Dispose();
        EndDialogue();
        (_line as IDisposable)?.Dispose();
    }
}
