/*
 * The toolbox's routines on a plain ODX flash container (the one FlashFileDetector reads):
 * - Crc32: a block's container checksum (FW-CHECKSUM) is the CRC-32 of its data (IEEE, reflected,
 *   as zip uses), stored big-endian.
 * - WriteOdx: the same ODX text with each block's DATA and FW-CHECKSUM taken from the blocks.
 * - ReadPatch / ApplyPatch: the RAM-logging patch, Data/ramlog_patch.json: updates[] (or patches[])
 *   of { OffsetHex, BytesHex }; OffsetHex is the ECU address of the bytes, which must lie inside one
 *   block, else the patch is refused.
 * - Descriptors: the Bosch ASW+CAL descriptor checksums. Each ASW* and CAL block ends in a 12-byte
 *   descriptor record: start offset and length (big-endian, within the block) of the range it covers,
 *   then the CRC-32 of that range. A record is recognised when its range ends at or before the record
 *   itself; other blocks are left alone.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using J2534RamLogger;

namespace RamLogger;

public static class FlashImageTools
{
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1));
        }
        return ~c;
    }

    public static byte[] Be(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static uint Be(byte[] d, int at) => (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]);

    /// <summary>Sets every block's stored checksum to the CRC-32 of its data.</summary>
    public static void FixChecksums(FlashContainer fc)
    {
        foreach (var b in fc.Blocks) b.Checksum = Be(Crc32(b.Data));
    }

    /// <summary><paramref name="odx"/> with the DATA and FW-CHECKSUM of each DATABLOCK (by SHORT-NAME) taken from <paramref name="fc"/>.</summary>
    public static byte[] WriteOdx(byte[] odx, FlashContainer fc)
    {
        var doc = XDocument.Load(new MemoryStream(odx));
        XElement? Child(XElement x, string name) => x.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        var flashData = doc.Descendants().Where(e => e.Name.LocalName == "FLASHDATA")
            .ToDictionary(e => (string?)e.Attribute("ID") ?? "", e => e);
        foreach (var db in doc.Descendants().Where(e => e.Name.LocalName == "DATABLOCK"))
        {
            var block = fc.Blocks.First(b => b.ShortName == Child(db, "SHORT-NAME")?.Value.Trim());
            Child(flashData[Child(db, "FLASHDATA-REF")!.Attribute("ID-REF")!.Value], "DATA")!.Value = Convert.ToHexString(block.Data);
            if (Child(db, "FW-CHECKSUM") is { } sum && block.Checksum != null) sum.Value = block.ChecksumHex;
        }
        var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>The (address, bytes) entries of a patch file: updates[] or else patches[].</summary>
    public static List<(uint Address, byte[] Bytes)> ReadPatch(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        var list = (root["updates"] ?? root["patches"])!.AsArray();
        return list.Select(e => (Convert.ToUInt32((string)e!["OffsetHex"]!, 16), Convert.FromHexString((string)e!["BytesHex"]!))).ToList();
    }

    /// <summary>Writes each entry into the block holding it; null on success, else why it was refused (nothing written).</summary>
    public static string? ApplyPatch(FlashContainer fc, List<(uint Address, byte[] Bytes)> patch)
    {
        var at = new List<(FlashBlock Block, int Offset, byte[] Bytes)>();
        foreach (var (addr, bytes) in patch)
        {
            var b = fc.Blocks.FirstOrDefault(b => addr >= b.Address && addr + bytes.Length <= b.Address + b.Data.Length);
            if (b == null) return $"0x{addr:X8} (+{bytes.Length}) lies in no block of this file";
            at.Add((b, (int)(addr - b.Address), bytes));
        }
        foreach (var (b, off, bytes) in at) bytes.CopyTo(b.Data, off);
        return null;
    }

    /// <summary>One recognised descriptor: its block, the stored and the computed CRC-32.</summary>
    public sealed record Descriptor(FlashBlock Block, uint Stored, uint Computed)
    {
        public bool Ok => Stored == Computed;
    }

    /// <summary>The recognised descriptor records of the ASW and CAL blocks.</summary>
    public static List<Descriptor> Descriptors(FlashContainer fc)
    {
        var list = new List<Descriptor>();
        foreach (var b in fc.Blocks)
        {
            var name = (b.ShortName ?? "").ToUpperInvariant();
            int rec = b.Data.Length - 12;
            if (!(name.StartsWith("ASW") || name == "CAL") || rec < 0) continue;
            uint start = Be(b.Data, rec), len = Be(b.Data, rec + 4);
            if ((ulong)start + len > (ulong)rec) continue;
            list.Add(new Descriptor(b, Be(b.Data, rec + 8), Crc32(b.Data.AsSpan((int)start, (int)len))));
        }
        return list;
    }

    /// <summary>Writes the computed CRC-32 into every recognised descriptor; returns how many changed.</summary>
    public static int CorrectDescriptors(FlashContainer fc)
    {
        var bad = Descriptors(fc).Where(d => !d.Ok).ToList();
        foreach (var d in bad) Be(d.Computed).CopyTo(d.Block.Data, d.Block.Data.Length - 4);
        return bad.Count;
    }
}
