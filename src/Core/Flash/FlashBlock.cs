/*
 * One block of a flash container: where it goes in the ECU, its bytes, the checksum the file stores
 * for it, and whether the next flash erases and writes it.
 */
namespace J2534RamLogger;

/// <summary>One flash block as the container describes it; ShouldFlash/ShouldErase are the user's choice.</summary>
public sealed class FlashBlock
{
    /// <summary>The number the erase routine names the block by (from its name in the container: CBOOT 1, ASW1-3 2-4, CAL 5; 0 for another name).</summary>
    public int BlockId { get; init; }
    public string? Name { get; init; }
    public string? ShortName { get; init; }
    public uint Address { get; init; }
    public string? AddrText => "0x" + Address.ToString("X8");
    public byte[] Data { get; set; } = [];
    public double DataLen => Data.Length;
    public double MemSize { get; init; }
    /// <summary>The checksum the file stores for the block (CRC-32, big-endian), sent to the ECU's check routine; null when the file has none.</summary>
    public byte[]? Checksum { get; set; }
    public string ChecksumHex => Checksum == null ? "" : Convert.ToHexString(Checksum);
    /// <summary>Result of an encoder check; null where none applies (factory containers).</summary>
    public bool? PreflightOk { get; init; }
    public bool ShouldErase { get; set; } = true;
    public bool ShouldFlash { get; set; }
}
