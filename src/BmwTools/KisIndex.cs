/*
 * The KIS index for the BMW Toolbox search, read from bmw_kis_index.csv in the data folder
 * (class,SGBM id,version,containers,first I-step,last I-step,description; the description is the
 * last field and may hold commas), and the models that an entry's containers name.
 */
using System.Text.RegularExpressions;
using J2534RamLogger.Avalonia;

namespace J2534RamLogger.BmwTools;

/// <summary>One KIS entry: a software unit (SWFL, CAFD, BTLD…) in one version.</summary>
public sealed class IndexRow
{
    public string Cls { get; init; } = "";
    public string Sgbm { get; init; } = "";
    public string Version { get; init; } = "";
    public string Containers { get; init; } = "";
    /// <summary>The first and last I-step (integration level) that carry this version.</summary>
    public string IsFirst { get; init; } = "";
    public string IsLast { get; init; } = "";
    public string? Desc { get; init; }

    /// <summary>Every entry of the index file; none when it is missing.</summary>
    public static List<IndexRow> Load() =>
        AppData.ReadAllLines("bmw_kis_index.csv").Where(l => !l.StartsWith('#')).Select(l => l.Split(',', 7))
            .Where(f => f.Length == 7)
            .Select(f => new IndexRow
            {
                Cls = f[0].Trim(), Sgbm = f[1].Trim(), Version = f[2].Trim(), Containers = f[3].Trim(),
                IsFirst = f[4].Trim(), IsLast = f[5].Trim(), Desc = f[6].Trim(),
            }).ToList();
}

public static class KisModels
{
    private static readonly Dictionary<string, string> Series = (
        "1 Series: E81 E82 E87 E88 F20 F21 F40; 2 Series: F22 F23 F44 F45 F46 F87 G42 G87; " +
        "3 Series: E90 E91 E92 E93 F30 F31 F34 F80 G20 G21 G80 G81; 4 Series: F32 F33 F36 F82 F83 G22 G23 G26 G82 G83; " +
        "5 Series: E60 E61 F07 F10 F11 F90 G30 G31 G60 G90; 6 Series: E63 E64 F06 F12 F13 G32; 7 Series: F01 F02 G11 G12 G70; " +
        "8 Series: G14 G15 G16; X1: E84 F48 U11; X2: F39 U10; X3: E83 F25 F97 G01 G45; X4: F26 F98 G02; " +
        "X5: E70 F15 F85 G05; X6: E71 F16 F86 G06; X7: G07; Z4: E89 G29; MINI: F54 F55 F56 F57 F60")
        .Split(';').Select(s => s.Split(':')).SelectMany(p => p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(c => (Chassis: c, Name: p[0].Trim()))).ToDictionary(x => x.Chassis, x => x.Name);

    /// <summary>Chassis codes in container or I-step names, "F030" and "F30" alike.</summary>
    private static readonly Regex ChassisRe = new(@"(?<![A-Za-z0-9])([EFGU])0?(\d{2})(?![0-9])", RegexOptions.IgnoreCase);

    /// <summary>The models the containers name, e.g. "F020 F030 F031" gives "1 Series F20; 3 Series F30/F31";
    /// a chassis of no known series stands alone.</summary>
    public static string For(string containers) =>
        string.Join("; ", ChassisRe.Matches(containers ?? "").Select(m => (m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant())
            .Distinct().GroupBy(c => Series.GetValueOrDefault(c, ""))
            .Select(g => (g.Key.Length > 0 ? g.Key + " " : "") + string.Join("/", g)));
}
