/*
 * The built-in measurement catalog (measurement_catalog.csv in the data folder): named sections of
 * channels, and the tables that find an ECU's section from its identity. One line per row, the first
 * field says what the row is:
 *
 *   ch,section,name,source,id,pos,size,type,factor,offset,unit,idname,comment
 *       source = did|bit|tab|kwp|dyn|sgbd|ram|ref (dyn: KWP through the dynamic lid, ref: a listed
 *       name only); id = hex DID / lid / RAM address; value = raw * factor + offset
 *   variant,odx,part,section,platform,description   the module variant by ODX id (F19E) or part (F187)
 *   guess,token,section,bus                          part starts with / name contains token; bus k|c|""
 *   porsche,token,section                            odx, name or part contains token
 *   sgbd,target,record,name                          BMW F150 SGBD index (3 bytes hex) at a target
 *
 * Lines starting with # are comments. Porsche variants and porsche rows load only while
 * AllowPorscheSections is set.
 */
using System.Globalization;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger;

public sealed class MeasCatalog
{
    public const string FileName = "measurement_catalog.csv";

    private sealed record VariantRow(string Odx, string Part, string Section, string Platform, string Description);

    private readonly object _lk = new();
    private readonly Dictionary<string, List<Variable>> _sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<VariantRow> _variants = [];
    private readonly List<string[]> _guesses = [];
    private readonly List<string[]> _porsche = [];

    public bool Loaded { get; private set; }
    public string Error { get; private set; } = "";
    /// <summary>Whether Porsche variants count; read when the catalog loads.</summary>
    public bool AllowPorscheSections { get; set; } = true;

    public IEnumerable<string> Sections => _sections.Keys;

    public void EnsureLoaded()
    {
        lock (_lk)
        {
            if (Loaded) return;
            var lines = AppData.ReadAllLines(FileName);
            if (lines.Length == 0) { Error = FileName + " not found in " + AppData.DataDir; return; }
            foreach (var line in lines)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = CsvUtil.Split(line);
                string F(int i) => i < f.Count ? f[i].Trim() : "";
                try
                {
                    switch (F(0))
                    {
                        case "ch":
                            if (!_sections.TryGetValue(F(1), out var list)) _sections[F(1)] = list = [];
                            list.Add(Channel(F));
                            break;
                        case "variant" when AllowPorscheSections || !F(4).StartsWith("Porsche", StringComparison.OrdinalIgnoreCase):
                            _variants.Add(new VariantRow(F(1), Norm(F(2)), F(3), F(4), F(5)));
                            break;
                        case "guess": _guesses.Add([F(1), F(2), F(3)]); break;
                        case "porsche" when AllowPorscheSections: _porsche.Add([F(1), F(2)]); break;
                    }
                }
                catch (FormatException) { /* a malformed row is left out */ }
            }
            Loaded = true;
        }
    }

    private static Variable Channel(Func<int, string> f)
    {
        string src = f(3);
        uint id = f(4).Length > 0 ? Convert.ToUInt32(f(4), 16) : 0;
        return new Variable
        {
            Name = f(2),
            Source = src switch
            {
                "bit" => VarSource.DidBitfield, "tab" => VarSource.DidTable, "kwp" or "dyn" => VarSource.Kwp,
                "sgbd" => VarSource.Sgbd, "ram" or "ref" => VarSource.Ram, _ => VarSource.Did,
            },
            Did = src == "ram" ? (ushort)0 : (ushort)id,
            Address = src == "ram" ? id : 0,
            Pos = f(5).Length > 0 ? int.Parse(f(5), CultureInfo.InvariantCulture) : 0,
            Size = f(6).Length > 0 ? int.Parse(f(6), CultureInfo.InvariantCulture) : 1,
            TypeName = f(7).Length > 0 ? f(7) : "u8",
            Factor = f(8).Length > 0 ? double.Parse(f(8), CultureInfo.InvariantCulture) : 1,
            Offset = f(9).Length > 0 ? double.Parse(f(9), CultureInfo.InvariantCulture) : 0,
            Unit = f(10),
            IdName = f(11),
            Comment = f(12),
            KwpDynamicLid = src == "dyn",
            IsReferenceOnly = src == "ref",
            Selectable = src != "ref",
        };
    }

    /// <summary>Part numbers compare without spaces, dots or dashes.</summary>
    private static string Norm(string? s) =>
        new string((s ?? "").Where(c => c is not (' ' or '.' or '-')).ToArray()).ToUpperInvariant();

    /// <summary>The section's channels (the catalog's own objects); empty when unknown.</summary>
    public List<Variable> Get(string section) => _sections.TryGetValue(section, out var l) ? l : [];

    public int SectionCount(string section) => Get(section).Count;

    /// <summary>The section of this name, else the first whose name contains it.</summary>
    public string? ResolveSection(string text) =>
        _sections.Keys.FirstOrDefault(k => k.Equals(text, StringComparison.OrdinalIgnoreCase))
        ?? _sections.Keys.FirstOrDefault(k => k.Contains(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>A "[scaled]" sibling of the section when the catalog has one with channels.</summary>
    public string PreferScaledSibling(string section) =>
        SectionCount(section + " [scaled]") > 0 ? section + " [scaled]" : section;

    private VariantRow? Variant(string? odx, string? name, string? part)
    {
        string p = Norm(part);
        return _variants.FirstOrDefault(v => v.Odx.Length > 0 && v.Odx.Equals(odx, StringComparison.OrdinalIgnoreCase))
            ?? _variants.FirstOrDefault(v => v.Part.Length > 0 && v.Part == p)
            ?? _variants.FirstOrDefault(v => v.Odx.Length > 0 && v.Odx.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The section of the module variant with this ODX id or part number.</summary>
    public string? LoadVariantSection(string odx, string part) =>
        Variant(odx, null, part) is { Section.Length: > 0 } v ? v.Section : null;

    /// <summary>The vehicle platform of the module variant; "" when unknown.</summary>
    public string VariantPlatform(string? odx, string? name, string? part) => Variant(odx, name, part)?.Platform ?? "";

    public string? VariantDescription(string? odx, string? part) =>
        Variant(odx, null, part) is { Description.Length: > 0 } v ? v.Description : null;

    /// <summary>A section guessed from the part number's start or a word of the name.</summary>
    public string? GuessSection(string part, string name, bool isKline)
    {
        string p = Norm(part);
        foreach (var g in _guesses)
        {
            if (g[2] == "k" && !isKline || g[2] == "c" && isKline) continue;
            if (p.StartsWith(Norm(g[0]), StringComparison.Ordinal)
                || (name ?? "").Contains(g[0], StringComparison.OrdinalIgnoreCase))
                return g[1];
        }
        return null;
    }

    /// <summary>A Porsche module's section, matched by a token in its ODX id, name or part.</summary>
    public string? ResolvePorscheSection(string odx, string name, string part) =>
        _porsche.FirstOrDefault(r => new[] { odx, name, part }
            .Any(s => !string.IsNullOrEmpty(s) && s.Contains(r[0], StringComparison.OrdinalIgnoreCase)))?[1];

    private static Dictionary<(byte, string), string>? _sgbd;

    /// <summary>The SGBD variant name of a BMW module from its F150 record.</summary>
    public static string? LookupBmwF150Sgbd(byte target, byte[] record)
    {
        _sgbd ??= AppData.ReadAllLines(FileName).Select(CsvUtil.Split)
            .Where(f => f.Count >= 4 && f[0] == "sgbd")
            .GroupBy(f => (Convert.ToByte(f[1], 16), f[2].ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.First()[3]);
        return _sgbd.GetValueOrDefault((target, Convert.ToHexString(record)));
    }
}
