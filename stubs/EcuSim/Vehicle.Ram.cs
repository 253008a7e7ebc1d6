/*
 * Dynamically defined identifiers (2C) of the stand-in's modules: 2C 02 DID ALFID address size ...
 * adds memory to a DID, 2C 03 DID clears it, and 22 DID then answers the defined memory as the
 * memory image holds it at the time of the read.
 */
namespace EcuSim;

public sealed partial class Module
{
    private readonly Dictionary<ushort, List<byte[]>> _dynDids = [];

    private bool IsDynamic(byte[] q) => q.Length == 3 && _dynDids.ContainsKey(Did(q, 1));

    private List<byte[]> ReadDynamic(byte[] q)
    {
        var data = _dynDids[Did(q, 1)].Select(e => Slice(Be(e, 0, e.Length - 1), e[^1])).ToList();
        return data.Any(d => d == null) ? Nrc(0x22, 0x31) : [[0x62, q[1], q[2], .. data.SelectMany(d => d!)]];
    }

    private List<byte[]> DefineDynamic(byte[] q)
    {
        if (q.Length < 4) return Nrc(0x2C, 0x13);
        var did = Did(q, 2);
        if (q[1] == 0x03) { _dynDids.Remove(did); return [[0x6C, 0x03, q[2], q[3]]]; }
        if (q[1] != 0x02) return Nrc(0x2C, 0x12);
        // One size byte per entry, so an entry is kept as its address bytes and its size.
        int al = q[4] & 0x0F, n = al + 1;
        if (q[4] >> 4 != 1 || (q.Length - 5) % n != 0) return Nrc(0x2C, 0x13);
        var entries = Enumerable.Range(0, (q.Length - 5) / n).Select(i => q[(5 + i * n)..(5 + (i + 1) * n)]).ToList();
        if (entries.Any(e => Slice(Be(e, 0, al), e[al]) == null)) return Nrc(0x2C, 0x31);
        if (!_dynDids.TryGetValue(did, out var list)) _dynDids[did] = list = [];
        list.AddRange(entries);
        return [[0x6C, 0x02, q[2], q[3]]];
    }

    private byte[]? Slice(ulong addr, int size) =>
        Memory.FirstOrDefault(m => addr >= m.Address && addr + (ulong)size <= m.Address + (ulong)m.Data.Length) is { } b
            ? b.Data[(int)(addr - b.Address)..((int)(addr - b.Address) + size)] : null;
}
