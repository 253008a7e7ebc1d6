/*
 * The fault-code text catalog, read once from dtc_database.csv in the data folder. Each line is
 * section,code,text: an empty section holds the generic SAE J2012 texts, any other section the
 * texts of one make or one ECU family (the keys KwpPreset.DtcSectionsFor names). Lines starting
 * with # are comments.
 */
namespace J2534RamLogger.Avalonia.Services;

public static class DtcDatabase
{
    public const string FileName = "dtc_database.csv";

    private static Dictionary<(string, string), string>? _texts;

    /// <summary>The text of a code from the first of <paramref name="sections"/> that has it, else the
    /// generic text; empty when the catalog has none.</summary>
    public static string Text(string code, IEnumerable<string> sections)
    {
        _texts ??= AppData.ReadAllLines(FileName)
            .Where(l => l.Length > 0 && l[0] != '#')
            .Select(l => l.Split(',', 3))
            .Where(f => f.Length == 3)
            .GroupBy(f => (f[0].Trim(), f[1].Trim().ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.First()[2].Trim());
        foreach (var s in sections.Append(""))
            if (_texts.TryGetValue((s, code.ToUpperInvariant()), out var t)) return t;
        return "";
    }
}
