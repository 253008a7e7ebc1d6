/*
 * Recognises a plain (decrypted) flash file and reads it into blocks. The format read is the ODX
 * flash container: each DATABLOCK names its FLASHDATA (hex DATA), its SEGMENT (start address and
 * size) and its FW-CHECKSUM. A container whose blocks are the Simos18 set (CBOOT, ASW1-3, CAL) is a
 * Simos18 file; anything else has no candidate, so Best stays null and the callers refuse it.
 */
using System.Xml.Linq;
using J2534RamLogger;
using J2534RamLogger.Avalonia.ViewModels;
using RamLogger;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>The family names the flash code and the family handlers agree on.</summary>
public static class FlashFamily
{
    public const string Simos18 = "simos18";
    /// <summary>A Simos18-like container whose layout only Simos18Codec can confirm.</summary>
    public const string Simos18Generic = "simos18-generic";
}

public static class FlashFileDetector
{
    static readonly string[] Simos18Blocks = ["CBOOT", "ASW1", "ASW2", "ASW3", "CAL"];

    public static FlashFileInfo Detect(byte[] image)
    {
        var blocks = ReadOdx(image, out var error);
        if (blocks == null)
            return new FlashFileInfo { Headline = "not a known flash container (" + error + ")" };
        var names = blocks.Select(b => (b.ShortName ?? "").ToUpperInvariant()).ToList();
        if (!names.Contains("CAL") || names.Any(n => !Simos18Blocks.Contains(n)))
            return new FlashFileInfo { Headline = "ODX flash container with an unknown block layout (" + string.Join(", ", names) + ")" };
        var info = new FlashFileInfo { Headline = "Simos18 ODX container, " + blocks.Count + " block(s)" };
        info.Candidates.Add(new FlashCandidate
        {
            Label = "Simos18",
            Family = FlashFamily.Simos18,
            Confidence = "high",
            Evidence = "blocks " + string.Join(", ", names),
            CanBuild = true,
        });
        return info;
    }

    /// <summary>Reads the blocks of <paramref name="image"/> as <paramref name="cand"/> says; every block starts unticked.</summary>
    public static FlashBuildResult TryBuild(byte[] image, FlashCandidate cand, string fileName)
    {
        if (!cand.CanBuild)
            return new FlashBuildResult { Error = cand.BlockReason ?? "This candidate cannot be built." };
        var blocks = ReadOdx(image, out var error);
        if (blocks == null) return new FlashBuildResult { Error = error };
        var fc = new FlashContainer { FileName = fileName };
        fc.Blocks.AddRange(blocks);
        return new FlashBuildResult { Container = fc };
    }

    /// <summary>The DATABLOCKs of an ODX flash file, or null with the reason.</summary>
    static List<FlashBlock>? ReadOdx(byte[] image, out string error)
    {
        XDocument doc;
        try { doc = XDocument.Load(new MemoryStream(image)); }
        catch (Exception) { error = "no ODX flash data found"; return null; }
        var flashData = doc.Descendants().Where(e => e.Name.LocalName == "FLASHDATA")
            .ToDictionary(e => (string?)e.Attribute("ID") ?? "", e => e);
        var list = new List<FlashBlock>();
        foreach (var db in doc.Descendants().Where(e => e.Name.LocalName == "DATABLOCK"))
        {
            string? Text(XElement x, string name) => x.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            var fdRef = db.Descendants().FirstOrDefault(e => e.Name.LocalName == "FLASHDATA-REF")?.Attribute("ID-REF")?.Value;
            if (fdRef == null || !flashData.TryGetValue(fdRef, out var fd)) { error = "block " + Text(db, "SHORT-NAME") + " has no FLASHDATA"; return null; }
            var method = Text(fd, "ENCRYPT-COMPRESS-METHOD");
            if (!string.IsNullOrEmpty(method) && method != "00") { error = "block " + Text(db, "SHORT-NAME") + " is compressed or encrypted (method " + method + ")"; return null; }
            var sum = Text(db, "FW-CHECKSUM");
            try
            {
                var data = Convert.FromHexString(string.Concat((Text(fd, "DATA") ?? "").Where(c => !char.IsWhiteSpace(c))));
                list.Add(new FlashBlock
                {
                    BlockId = Simos18Codec.IdOf(Text(db, "SHORT-NAME")),
                    ShortName = Text(db, "SHORT-NAME"),
                    Name = Text(db, "LONG-NAME") ?? Text(db, "SHORT-NAME"),
                    Address = Convert.ToUInt32(Text(db, "SOURCE-START-ADDRESS") ?? "0", 16),
                    MemSize = Text(db, "UNCOMPRESSED-SIZE") is { } size ? Convert.ToUInt32(size, 16) : data.Length,
                    Data = data,
                    Checksum = string.IsNullOrEmpty(sum) ? null : Convert.FromHexString(sum),
                });
            }
            catch (FormatException ex) { error = "block " + Text(db, "SHORT-NAME") + ": " + ex.Message; return null; }
        }
        error = list.Count == 0 ? "no DATABLOCK in the ODX" : "";
        return list.Count == 0 ? null : list;
    }
}
