/*
 * A flash download into a module: 27 level/level+1 (the key is each seed byte inverted, the
 * default of the app's seed-to-key seam), the erase routine 31 01 FF00, 34 (ALFID 0x44) / 36 / 37,
 * and the checksum routine 31 01 0202 CRC-32: a matching CRC keeps the block in Memory (readable
 * with 23 afterwards), a wrong one answers 71 01 02 02 01 and keeps nothing.
 */
namespace EcuSim;

public sealed partial class Module
{
    private byte[]? _seed;
    private bool _unlocked;
    private uint _dlAddr;
    private List<byte>? _dl;
    private byte _dlSeq;
    private MemoryBlock? _written;

    private static bool IsFlashRoutine(byte[] q) => q.Length >= 4 && q[1] == 0x01 && Did(q, 2) is 0xFF00 or 0x0202;

    private List<byte[]> SecurityAccess(byte[] q)
    {
        if (q[1] % 2 == 1)
        {
            _seed = _unlocked ? [0, 0, 0, 0] : [0x12, 0x34, (byte)Random.Shared.Next(256), 0x78];
            return [[0x67, q[1], .. _seed]];
        }
        if (_seed == null) return Nrc(0x27, 0x24);
        bool ok = q[2..].SequenceEqual(_seed.Select(b => (byte)~b));
        _seed = null;
        if (!ok) return Nrc(0x27, 0x35);
        _unlocked = true;
        return [[0x67, q[1]]];
    }

    private List<byte[]> FlashRoutine(byte[] q)
    {
        if (!_unlocked) return Nrc(0x31, 0x33);
        if (Did(q, 2) == 0xFF00) return [[0x71, 0x01, 0xFF, 0x00, 0x00]];
        if (_written == null) return Nrc(0x31, 0x24);
        bool ok = q.Length == 8 && Be(q, 4, 4) == Crc32(_written.Data);
        if (ok)
        {
            Memory.RemoveAll(m => m.Address == _written.Address);
            Memory.Add(_written);
        }
        _written = null;
        return [[0x71, 0x01, 0x02, 0x02, (byte)(ok ? 0 : 1)]];
    }

    private List<byte[]> RequestDownload(byte[] q)
    {
        if (!_unlocked) return Nrc(0x34, 0x33);
        if (q.Length != 11 || q[2] != 0x44) return Nrc(0x34, 0x13);
        _dlAddr = (uint)Be(q, 3, 4);
        _dl = [];
        _dlSeq = 1;
        return [[0x74, 0x20, 0x01, 0x02]]; // 258 bytes a TransferData
    }

    private List<byte[]> TransferData(byte[] q)
    {
        if (_dl == null) return Nrc(0x36, 0x24);
        if (q[1] != _dlSeq) return Nrc(0x36, 0x73);
        _dl.AddRange(q[2..]);
        _dlSeq++;
        return [[0x76, q[1]]];
    }

    private List<byte[]> TransferExit()
    {
        if (_dl == null) return Nrc(0x37, 0x24);
        _written = new MemoryBlock(_dlAddr, [.. _dl]);
        _dl = null;
        return [[0x77]];
    }

    /// <summary>CRC-32 (IEEE, reflected, as zip uses) of <paramref name="data"/>.</summary>
    public static uint Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1));
        }
        return ~c;
    }
}
