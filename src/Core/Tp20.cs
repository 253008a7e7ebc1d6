/*
 * VAG TP2.0 on plain CAN (500 kbit/s, 11-bit ids), carrying KWP2000. The channel is set up on 0x200:
 * the request names the module's address and the application (01, KWP), and the module answers on
 * 0x200 + its address with D0 and the channel's two CAN ids (the one the module sends on, then the
 * one the tester sends on; low byte first, the high bits in the low nibble of the next). The channel
 * parameters follow (A0, answered A1: the block size, the acknowledge timeout and the least time
 * between two frames). A message goes out in data frames of up to 7 bytes after a first byte holding
 * the opcode (high nibble) and the sender's sequence number (low nibble); the first frame starts with
 * the message's 16-bit length. Opcodes 0 and 1 ask for an acknowledgement (B and the next sequence
 * number), 2 and 3 don't; 1 and 3 end the message. A block of block-size frames, and the last frame,
 * wait for the acknowledgement. An idle channel is kept open with the channel test (A3, answered
 * A1); A8 closes it, from either side.
 */
using J2534.Logger;

namespace J2534RamLogger;

/// <summary>Plain CAN frames: what TP2.0 runs on.</summary>
public interface ICanFrames : IDisposable
{
    /// <summary>Lets the frames of this id through.</summary>
    void Listen(uint id);
    void Send(uint id, byte[] data);
    (uint Id, byte[] Data)? Receive(int timeoutMs);
}

public sealed class Tp20Link : IDiagLink
{
    private const uint SetupId = 0x200;
    private static readonly byte[] Parameters = [0xA0, 0x0F, 0x8A, 0xFF, 0x32, 0xFF];

    private readonly ICanFrames _can;
    private readonly object _lk = new();
    private readonly Queue<byte[]> _messages = new();
    private readonly List<byte> _incoming = [];
    private readonly Timer _keepAlive;
    private int _txSeq, _blockSize = 15, _gapMs, _acked = -1;
    private bool _parameters;
    private long _lastIo;

    public uint TxId { get; }
    public uint RxId { get; }
    public bool Open { get; private set; }

    /// <summary>Opens a channel to the module at <paramref name="module"/> and sets its parameters.</summary>
    public Tp20Link(ICanFrames can, byte module)
    {
        _can = can;
        try
        {
            can.Listen(SetupId + module);
            can.Send(SetupId, [module, 0xC0, 0x00, 0x10, 0x00, 0x03, 0x01]);
            var until = Environment.TickCount64 + 1000;
            (uint Id, byte[] Data)? f;
            do f = can.Receive((int)Math.Max(0, until - Environment.TickCount64));
            while (f != null && f.Value.Id != SetupId + module);
            if (f?.Data is not [_, 0xD0, var rl, var rh, var tl, var th, ..])
                throw new IOException(f == null ? $"No TP2.0 channel: the module at 0x{module:X2} did not answer."
                    : $"No TP2.0 channel: the module at 0x{module:X2} refused it ({Convert.ToHexString(f.Value.Data)}).");
            RxId = (uint)(rl | (rh & 0x0F) << 8);
            TxId = (uint)(tl | (th & 0x0F) << 8);
            can.Listen(RxId);
            can.Send(TxId, Parameters);
            if (!Pump(() => _parameters, 1000)) throw new IOException("No TP2.0 channel: the module sent no channel parameters.");
            Open = true;
        }
        catch
        {
            can.Dispose();
            throw;
        }
        _lastIo = Environment.TickCount64;
        _keepAlive = new Timer(_ => ChannelTest(), null, 1000, 1000);
    }

    /// <summary>A timing byte in ms: the low 6 bits times the unit of the top two (0.1, 1, 10 or 100 ms).</summary>
    private static int Ms(byte t) => (int)((t & 0x3F) * new[] { 0.1, 1, 10, 100 }[t >> 6]);

    /// <summary>Takes one frame of the module: parameters, an acknowledgement, a data frame (acknowledged when it
    /// asks; a finished message is queued) or the channel's close.</summary>
    private void Handle(byte[] d)
    {
        int op = d[0] >> 4;
        if (d[0] == 0xA1 && d.Length >= 6) { _blockSize = d[1]; _gapMs = Ms(d[4]); _parameters = true; }
        else if (d[0] == 0xA8) Open = false;
        else if (d[0] == 0xA3) _can.Send(TxId, [0xA1, .. Parameters[1..]]);
        else if (op == 0xB) _acked = d[0] & 0x0F;
        else if (op <= 3)
        {
            _incoming.AddRange(d[1..]);
            if (op <= 1) _can.Send(TxId, [(byte)(0xB0 | ((d[0] + 1) & 0x0F))]);
            if (op is 1 or 3)
            {
                if (_incoming.Count >= 2)
                    _messages.Enqueue([.. _incoming.Skip(2).Take(_incoming[0] << 8 | _incoming[1])]);
                _incoming.Clear();
            }
        }
    }

    /// <summary>Takes the module's frames until <paramref name="done"/>; false when the time ran out first.</summary>
    private bool Pump(Func<bool> done, int timeoutMs)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (!done())
        {
            var left = until - Environment.TickCount64;
            if (left <= 0) return false;
            if (_can.Receive((int)left) is { } f && f.Id == RxId && f.Data.Length > 0) Handle(f.Data);
        }
        return true;
    }

    public void Send(byte[] request)
    {
        lock (_lk)
        {
            if (!Open) throw new IOException("The TP2.0 channel is closed.");
            var frames = ((byte[])[(byte)(request.Length >> 8), (byte)request.Length, .. request]).Chunk(7).ToArray();
            for (int i = 0; i < frames.Length; i++)
            {
                bool last = i == frames.Length - 1, ack = last || (_blockSize > 0 && (i + 1) % _blockSize == 0);
                int op = last ? 1 : ack ? 0 : 2;
                var seq = _txSeq;
                _txSeq = (seq + 1) & 0x0F;
                _acked = -1;
                _can.Send(TxId, [(byte)(op << 4 | seq), .. frames[i]]);
                if (ack && !Pump(() => _acked == _txSeq, 1000)) throw new IOException("The TP2.0 module did not acknowledge.");
                if (!ack && _gapMs > 0) Thread.Sleep(_gapMs);
            }
            _lastIo = Environment.TickCount64;
        }
    }

    public byte[]? Receive(int timeoutMs)
    {
        lock (_lk)
        {
            Pump(() => _messages.Count > 0 || !Open, timeoutMs);
            _lastIo = Environment.TickCount64;
            return _messages.Count > 0 ? _messages.Dequeue() : null;
        }
    }

    /// <summary>The channel test when nothing else was said for a second; a module that doesn't answer has
    /// dropped the channel.</summary>
    private void ChannelTest()
    {
        if (!Monitor.TryEnter(_lk)) return;
        try
        {
            if (!Open || Environment.TickCount64 - _lastIo < 900) return;
            _parameters = false;
            _can.Send(TxId, [0xA3]);
            if (!Pump(() => _parameters, 1000)) Open = false;
            _lastIo = Environment.TickCount64;
        }
        catch (IOException) { Open = false; }
        finally { Monitor.Exit(_lk); }
    }

    /// <summary>Closes the channel (A8, answered A8) and the CAN channel under it.</summary>
    public void Dispose()
    {
        _keepAlive.Dispose();
        lock (_lk)
        {
            try
            {
                if (Open)
                {
                    _can.Send(TxId, [0xA8]);
                    Pump(() => !Open, 300);
                }
            }
            catch (IOException) { }
            _can.Dispose();
        }
    }
}
