/*
 * The VAG hardware index, vag_hw_index.csv (served to an activated licence, else read from the data
 * folder): one line per part number with its ECU hardware type, factory program, power, model years,
 * the software versions that have a flash container in the collection and those known only from the
 * factory data. Multi-valued fields are separated by semicolons. Read once, on first use.
 */
using System.Text.RegularExpressions;

namespace J2534RamLogger.Avalonia.Services;

public sealed class VagHwInfo
{
    public string HwType { get; init; } = "";
    public string Program { get; init; } = "";
    public string Kw { get; init; } = "";
    public string ModelYear { get; init; } = "";
    public string[] FlashVersions { get; init; } = [];
    public string[] OdisVersions { get; init; } = [];
}

public static partial class VagHwIndex
{
    public const string FileName = "vag_hw_index.csv";

    private static Dictionary<string, VagHwInfo>? _index;

    /// <summary>The VAG part number in the text without spaces or dashes ("06K 906 070 A" gives 06K906070A); empty when none.</summary>
    public static string ExtractPart(string? text) => VagKwpSectionResolver.PartFromIdent(text)?.Replace("-", "") ?? "";

    /// <summary>The first plain 4-digit number in a software version ("SW 0042" gives 0042); empty when none.</summary>
    public static string ExtractVersion(string? sw) => sw == null ? "" : Version().Match(sw).Value;

    [GeneratedRegex(@"(?<!\d)\d{4}(?!\d)")]
    private static partial Regex Version();

    /// <summary>The index entry of a part number; null when the part is unknown or the index could not be read.</summary>
    public static VagHwInfo? Lookup(string pn)
    {
        _index ??= AppData.ReadAllLines(FileName).Skip(1)
            .Select(l => l.Split(','))
            .Where(f => f.Length >= 7)
            .GroupBy(f => f[0].Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g =>
            {
                var f = g.First();
                string[] List(string s) => s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return new VagHwInfo { HwType = f[1].Trim(), Program = f[2].Trim(), Kw = f[3].Trim(), ModelYear = f[4].Trim(), FlashVersions = List(f[5]), OdisVersions = List(f[6]) };
            });
        return _index.GetValueOrDefault(pn.ToUpperInvariant());
    }

    /// <summary>The versions after <paramref name="running"/>, oldest first: those with a container, and those
    /// known only from the factory data.</summary>
    public static void NewerThan(VagHwInfo hw, string running, out string[] newer, out string[] factoryOnly)
    {
        bool After(string v) => string.CompareOrdinal(v, running) > 0;
        newer = [.. hw.FlashVersions.Where(After).Order(StringComparer.Ordinal)];
        factoryOnly = [.. hw.OdisVersions.Where(After).Except(hw.FlashVersions).Order(StringComparer.Ordinal)];
    }
}
