/*
 * RAM reading for the logging pages: ReadRaw hands its RAM-address channels here unless DidOnly.
 * On UDS each channel is read with 23 ReadMemoryByAddress (4-byte address, 1-byte size); with
 * HslMode on, the channels are first defined by memory address into the dynamic identifier F300
 * (2C 02) and then read with one 22 F300 per sample; when the ECU accepts none of the definitions,
 * HslMode goes off and the 23 reads take over. A MED9 on KWP2000 reads through its stock
 * dynamically defined local identifier F0 (2C F0 03, read with 21 F0) when Med9Dli is on, and with
 * KWP memory reads (23, 3-byte address) once the addon patch is unlocked (Med9Mode). Values are
 * little-endian on UDS (TriCore engine computers) and big-endian on the MED9 (PowerPC).
 */
using J2534RamLogger.Avalonia;

namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>The MED9 addon patch answered and was unlocked with Med9Id1/Med9Id2.</summary>
    public bool Med9Mode { get; set; }
    /// <summary>The MED9 accepts stock defineByMemoryAddress into local identifier F0.</summary>
    public bool Med9Dli { get; set; }
    /// <summary>The patch unlock key of the loaded .ecu ([Communication] ID1/ID2).</summary>
    public uint Med9Id1 { get; set; }
    public uint Med9Id2 { get; set; }

    /// <summary>The channels asked for at the last definition, and those the ECU took, in record order.</summary>
    private List<Variable>? _defineAsked, _defined;

    /// <summary>Forgets the unlock key of the patched route.</summary>
    public void Med9Reset() => Med9Id1 = Med9Id2 = 0;

    /// <summary>Forgets the local identifier definition; the next read defines it afresh.</summary>
    public void Med9DliReset() => _defineAsked = _defined = null;

    private void ReadRam(List<Variable> ram, List<Variable> got, List<uint> vals, int timeoutMs)
    {
        if (Med9Dli) { ReadDefined(ram, got, vals, timeoutMs); return; }
        if (HslMode && !Med9Mode)
        {
            if (ReadDefined(ram, got, vals, timeoutMs)) return;
            HslMode = false;
        }
        foreach (var v in ram)
        {
            uint a = v.Address;
            byte[] req = Med9Mode ? [0x23, (byte)(a >> 16), (byte)(a >> 8), (byte)a, (byte)v.Size]
                : [0x23, 0x14, (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a, (byte)v.Size];
            var reply = Transact(req, timeoutMs);
            if (reply is [0x7F, _, var nrc, ..]) LastNrc = NrcText(nrc);
            else if (reply is [0x63, ..] && reply.Length > v.Size) Take(v, reply, 1, got, vals);
        }
    }

    /// <summary>Reads the dynamic identifier, defining it first when the channel set changed; false
    /// when the ECU took no definition.</summary>
    private bool ReadDefined(List<Variable> ram, List<Variable> got, List<uint> vals, int timeoutMs)
    {
        if (_defineAsked == null || !_defineAsked.SequenceEqual(ram))
        {
            _defineAsked = [.. ram];
            _defined = [];
            Transact(Med9Dli ? [0x2C, 0xF0, 0x04] : [0x2C, 0x03, 0xF3, 0x00], timeoutMs);
            int pos = 1;
            foreach (var v in ram)
            {
                uint a = v.Address;
                byte[] req = Med9Dli ? [0x2C, 0xF0, 0x03, (byte)pos, (byte)v.Size, (byte)(a >> 16), (byte)(a >> 8), (byte)a]
                    : [0x2C, 0x02, 0xF3, 0x00, 0x14, (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a, (byte)v.Size];
                var reply = Transact(req, timeoutMs);
                if (reply is [0x6C, ..]) { _defined.Add(v); pos += v.Size; }
                else if (reply is [0x7F, _, var nrc, ..]) LastNrc = NrcText(nrc);
            }
        }
        if (_defined!.Count == 0) return false;
        byte[] read = Med9Dli ? [0x21, 0xF0] : [0x22, 0xF3, 0x00];
        var answer = Transact(read, timeoutMs);
        var data = ReplyData(read, answer);
        // A refused read means the ECU lost the definition (a reset, a session change): define again.
        if (answer is [0x7F, _, var code, ..]) { LastNrc = NrcText(code); _defineAsked = null; }
        if (data == null) return true;
        int at = 0;
        foreach (var v in _defined)
        {
            if (at + v.Size > data.Length) break;
            Take(v, data, at, got, vals);
            at += v.Size;
        }
        return true;
    }

    private void Take(Variable v, byte[] b, int at, List<Variable> got, List<uint> vals)
    {
        uint r = 0;
        for (int i = 0; i < v.Size; i++)
            r |= (uint)b[at + i] << 8 * (Med9Mode || Med9Dli ? v.Size - 1 - i : i);
        got.Add(v); vals.Add(r);
    }
}
