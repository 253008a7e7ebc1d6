/*
 * Reads and writes channel profiles. A .cfg lists the channels to log; one that names a master file
 * (ECUCharacteristics) takes its channels from that .ecu/.a2l, one without is resolved against the
 * built-in catalog, and then each line may carry the channel's location after a ';':
 *
 *   [Configuration]
 *   ECUCharacteristics = master.ecu
 *   SamplesPerSecond = 10
 *   [LogVariables]
 *   Engine speed ; did:F40C@0
 *
 * A .ecu master holds the RAM channels of one software build:
 *
 *   [Communication]
 *   key = value ...
 *   [Measurements]
 *   name = {alias}, 0xADDRESS, size, 0xBITMASK, {unit}, signed, inverse, A, B, {comment}
 *
 * with value = A * raw - B; a one-bit mask reads that bit. Channels with the inverse conversion
 * (inverse = 1) are left out.
 */
using System.Globalization;
using System.Numerics;
using J2534RamLogger.Avalonia;

namespace J2534RamLogger;

public static class ProfileIo
{
    /// <summary>The [Communication] entries of the last .ecu loaded; null when it had none.</summary>
    public static Dictionary<string, string>? LastSimosComm { get; private set; }

    /// <summary>key = value lines per [section], and the raw lines of each section.</summary>
    private static Dictionary<string, List<string>> Sections(string path)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var cur = map[""] = [];
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith(']')) { cur = map[line[1..^1].Trim()] = []; continue; }
            cur.Add(line);
        }
        return map;
    }

    private static string? Value(Dictionary<string, List<string>> s, string section, string key) =>
        s.GetValueOrDefault(section)?.Select(l => l.Split('=', 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))?[1].Trim();

    public static bool CfgIsCatalog(string path) => string.IsNullOrEmpty(Value(Sections(path), "Configuration", "ECUCharacteristics"));

    public static List<string> ReadCfgNames(string path)
    {
        ReadCfgNamesLoc(path, out var names, out _);
        return names;
    }

    /// <summary>The channel names and their locations ("" where a line has none).</summary>
    public static void ReadCfgNamesLoc(string path, out List<string> names, out List<string> locations)
    {
        names = [];
        locations = [];
        foreach (var line in Sections(path).GetValueOrDefault("LogVariables") ?? [])
        {
            var p = line.Split(';', 2);
            names.Add(p[0].Trim());
            locations.Add(p.Length > 1 ? p[1].Trim() : "");
        }
    }

    public static string? ResolveCfgEcu(string path, out string? named) => ResolveCfgEcu(path, out named, out _);

    /// <summary>The master file a .cfg names: as written (relative to the .cfg), else a file of that
    /// name beside the .cfg, else a .ecu/.a2l named like the .cfg; null when none exists.</summary>
    public static string? ResolveCfgEcu(string path, out string? named, out bool namedExists)
    {
        named = Value(Sections(path), "Configuration", "ECUCharacteristics");
        string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        namedExists = false;
        if (!string.IsNullOrEmpty(named))
        {
            string asWritten = Path.Combine(dir, named);
            if (File.Exists(asWritten)) { namedExists = true; return asWritten; }
            string beside = Path.Combine(dir, Path.GetFileName(named.Replace('\\', '/')));
            if (File.Exists(beside)) return beside;
        }
        return new[] { ".ecu", ".a2l" }.Select(x => Path.ChangeExtension(Path.GetFullPath(path), x)).FirstOrDefault(File.Exists);
    }

    public static void SaveCfg(string path, string? masterPath, List<Variable> vars, int cfgSamplesPerSec)
    {
        var lines = new List<string> { "[Configuration]" };
        if (!string.IsNullOrEmpty(masterPath))
        {
            bool beside = string.Equals(Path.GetDirectoryName(Path.GetFullPath(masterPath)), Path.GetDirectoryName(Path.GetFullPath(path)), StringComparison.Ordinal);
            lines.Add("ECUCharacteristics = " + (beside ? Path.GetFileName(masterPath) : Path.GetFullPath(masterPath)));
        }
        lines.Add("SamplesPerSecond = " + cfgSamplesPerSec.ToString(CultureInfo.InvariantCulture));
        lines.Add("");
        lines.Add("[LogVariables]");
        foreach (var v in vars)
            lines.Add(v.LocationText is { Length: > 0 } loc && string.IsNullOrEmpty(masterPath) ? v.Name + " ; " + loc : v.Name ?? "");
        File.WriteAllLines(path, lines);
    }

    /// <summary>The RAM channels of a .ecu master.</summary>
    public static List<Variable> LoadEcu(string path)
    {
        var s = Sections(path);
        LastSimosComm = s.TryGetValue("Communication", out var comm) && comm.Count > 0
            ? comm.Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"'), StringComparer.OrdinalIgnoreCase)
            : null;
        var vars = new List<Variable>();
        foreach (var line in s.GetValueOrDefault("Measurements") ?? [])
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var f = Fields(line[(eq + 1)..]);
            if (f.Count < 9 || f[6] == "1") continue;
            uint mask = Hex(f[3]);
            int size = int.Parse(f[2], CultureInfo.InvariantCulture);
            vars.Add(new Variable
            {
                Name = line[..eq].Trim(),
                IdName = line[..eq].Trim(),
                Aliases = f[0],
                Source = VarSource.Ram,
                Address = Hex(f[1]),
                Size = size,
                TypeName = BitOperations.PopCount(mask) == 1 ? "bit" + BitOperations.TrailingZeroCount(mask)
                    : (f[5] == "1" ? "s" : "u") + (size * 8),
                Unit = f[4],
                Factor = double.Parse(f[7], CultureInfo.InvariantCulture),
                Offset = -double.Parse(f[8], CultureInfo.InvariantCulture),
                Comment = f.Count > 9 ? f[9] : "",
            });
        }
        return vars;
    }

    private static uint Hex(string s) => Convert.ToUInt32(s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s, 16);

    /// <summary>Comma-separated fields; {braced} fields may hold commas.</summary>
    private static List<string> Fields(string s)
    {
        var r = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i <= s.Length; i++)
        {
            if (i < s.Length && s[i] == '{') depth++;
            else if (i < s.Length && s[i] == '}') depth--;
            else if (i == s.Length || s[i] == ',' && depth == 0)
            {
                r.Add(s[start..i].Trim().Trim('{', '}').Trim());
                start = i + 1;
            }
        }
        return r;
    }
}
