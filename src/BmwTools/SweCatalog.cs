/*
 * The psdzdata family sizer's catalogue and rules. SweCatalog reads every BTLD/SWFL release from
 * bmw_swe_segments.csv in the data folder (kind,id,version,dme_label,segment_bytes; version as
 * 001_002_003), once per data folder. PsdzFamily keeps the newest version per ID, sizes releases
 * from a psdzdata "swe" folder when asked (a release is the files named <kind>_<id>.* that hold its
 * version, e.g. swfl_0000a001.bin_001_002_003, in any subfolder) or else from the catalogue's
 * declared segment bytes, and adds them up per family (the label's leading letters) or per label.
 */
using System.Globalization;
using J2534RamLogger.Avalonia;

namespace J2534RamLogger.BmwTools;

/// <summary>One catalogue release and its declared segment bytes.</summary>
public sealed record SweRelease(string Kind, string Id, string Version, string Label, long Bytes);

/// <summary>A release with its size, measured on disk or taken from the catalogue.</summary>
public sealed record SizedRelease(SweRelease Release, long Bytes, bool FromDisk);

/// <summary>One family (or label) and kind, added up.</summary>
public sealed record FamilyRow(string Bucket, string Kind, int DistinctIds, int Releases, long TotalBytes, bool AllExact, bool AnyExact);

public static class SweCatalog
{
    private const string FileName = "bmw_swe_segments.csv";
    private static string? _dir;
    private static List<SweRelease> _all = [];
    private static string _error = "";

    /// <summary>Why the catalogue could not be read; empty when it was.</summary>
    public static string LoadError { get { Load(); return _error; } }

    public static List<SweRelease> AllReleases() { Load(); return _all; }

    private static void Load()
    {
        if (_dir == AppData.DataDir) return;
        _dir = AppData.DataDir;
        var lines = AppData.ReadAllLines(FileName);
        _all = lines.Select(l => l.Split(','))
            .Where(f => f.Length >= 5 && !f[0].StartsWith('#') && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(f => new SweRelease(f[0].Trim(), f[1].Trim(), f[2].Trim(), f[3].Trim(), long.Parse(f[4], CultureInfo.InvariantCulture)))
            .ToList();
        _error = lines.Length == 0 ? FileName + " was not found in the data folder " + _dir : "";
    }
}

public static class PsdzFamily
{
    /// <summary>The highest version of each kind and ID, versions compared part by part as numbers.</summary>
    public static List<SweRelease> NewestPerId(List<SweRelease> all) =>
        all.GroupBy(r => (r.Kind, r.Id)).Select(g => g.MaxBy(r => VersionKey(r.Version), StringComparer.Ordinal)!).ToList();

    private static string VersionKey(string v) => string.Join(".", v.Split('_', '.').Select(p => p.PadLeft(8, '0')));

    public static List<SizedRelease> SizeReleases(List<SweRelease> pool, string folderPath, bool useExactSizes)
    {
        var files = useExactSizes && Directory.Exists(folderPath)
            ? new DirectoryInfo(folderPath).EnumerateFiles("*", SearchOption.AllDirectories)
                .ToLookup(f => f.Name.Split('.')[0], StringComparer.OrdinalIgnoreCase)
            : null;
        return pool.Select(r =>
        {
            var mine = files?[r.Kind + "_" + r.Id].Where(f => f.Name.Contains(r.Version, StringComparison.OrdinalIgnoreCase)).ToList();
            return mine is { Count: > 0 } ? new SizedRelease(r, mine.Sum(f => f.Length), true) : new SizedRelease(r, r.Bytes, false);
        }).ToList();
    }

    public static List<FamilyRow> Aggregate(List<SizedRelease> sized, bool groupByFamily) =>
        sized.GroupBy(s => (Bucket: groupByFamily ? FamilyOf(s.Release.Label) : s.Release.Label, s.Release.Kind))
            .Select(g => new FamilyRow(g.Key.Bucket, g.Key.Kind, g.Select(s => s.Release.Id).Distinct().Count(), g.Count(),
                g.Sum(s => s.Bytes), g.All(s => s.FromDisk), g.Any(s => s.FromDisk)))
            .OrderBy(r => r.Bucket, StringComparer.Ordinal).ThenBy(r => r.Kind, StringComparer.Ordinal).ToList();

    /// <summary>The family of a label: its leading letters ("MEVD17.2.4" gives "MEVD"); a label
    /// without leading letters is its own family.</summary>
    private static string FamilyOf(string label)
    {
        var f = new string(label.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        return f.Length > 0 ? f : label;
    }

    /// <summary>Bytes in B, KB, MB, GB or TB (1024 apart), two decimals above bytes.</summary>
    public static string FormatSize(long totalBytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = totalBytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? totalBytes + " B" : v.ToString("0.00", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>Runs the rules above on a made catalogue and reports each check.</summary>
    public static string SelfTest()
    {
        List<SweRelease> cat =
        [
            new("swfl", "0000A001", "001_002_009", "MEVD17.2.4", 100),
            new("swfl", "0000A001", "001_002_010", "MEVD17.2.4", 300),
            new("swfl", "0000A002", "002_000_000", "MEVD17.2.9", 50),
            new("btld", "0000B001", "001_000_000", "DDE7.3", 2048),
        ];
        var newest = NewestPerId(cat);
        var byFamily = Aggregate(SizeReleases(newest, "", false), true);
        var byLabel = Aggregate(SizeReleases(cat, "", false), false);
        (string Name, bool Ok)[] checks =
        [
            ("newest per ID keeps 001_002_010 and drops 001_002_009", newest.Count == 3 && newest.Any(r => r.Version == "001_002_010")),
            ("family MEVD holds MEVD17.2.4 and MEVD17.2.9: 2 IDs, 350 B", byFamily.Any(r => r.Bucket == "MEVD" && r.DistinctIds == 2 && r.TotalBytes == 350)),
            ("label MEVD17.2.4 with all versions: 2 releases, 400 B", byLabel.Any(r => r.Bucket == "MEVD17.2.4" && r.Releases == 2 && r.TotalBytes == 400)),
            ("without a folder every size is the catalogue estimate", byFamily.All(r => !r.AnyExact)),
            ("2048 bytes reads 2.00 KB", FormatSize(2048) == "2.00 KB"),
        ];
        return string.Join("\n", checks.Select(c => (c.Ok ? "PASS  " : "FAIL  ") + c.Name))
            + $"\n{checks.Count(c => c.Ok)}/{checks.Length} checks passed";
    }
}
