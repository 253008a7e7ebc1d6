/*
 * Graph templates (.gtpl) of the log viewer: the set count and which channel sits in which set, plus
 * the extras (chosen colours, own-axis channels, fixed axis scales). A text file of tab-separated
 * lines: "sets <n>", "set <channel> <set>", and after an "extras" line "color <channel> <name>",
 * "axis <channel>" and "scale <group> <min> <max>" (invariant numbers). A file without the extras
 * line has no extras. GraphTemplateStore remembers the last template used, for the next log.
 */
using System.Globalization;
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

public static class GraphTemplateIo
{
    public sealed class Extras
    {
        public Dictionary<string, string> Colors { get; } = new(StringComparer.Ordinal);
        public HashSet<string> OwnAxis { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, (double min, double max)> Scales { get; } = new(StringComparer.Ordinal);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Writes the template; false (and nothing written) when no channel is in a set.</summary>
    public static bool Save(string path, int setCount, IEnumerable<(string TemplateKey, int Set)> assignments, Extras extras)
    {
        var sets = assignments.Where(a => a.Set > 0).ToList();
        if (sets.Count == 0) return false;
        var sb = new StringBuilder().Append("sets\t").Append(setCount).Append('\n');
        foreach (var (key, set) in sets) sb.Append("set\t").Append(key).Append('\t').Append(set).Append('\n');
        sb.Append("extras\n");
        foreach (var kv in extras.Colors) sb.Append("color\t").Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
        foreach (var key in extras.OwnAxis) sb.Append("axis\t").Append(key).Append('\n');
        foreach (var kv in extras.Scales)
            sb.Append("scale\t").Append(kv.Key).Append('\t').Append(kv.Value.min.ToString("R", Inv)).Append('\t').Append(kv.Value.max.ToString("R", Inv)).Append('\n');
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    /// <summary>Set count and channel → set; null when the file can't be read or holds neither.</summary>
    public static (int SetCount, Dictionary<string, int> Assignments)? Load(string path)
    {
        var lines = Lines(path);
        if (lines == null) return null;
        int setCount = 0;
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var f in lines)
        {
            if (f[0] == "sets" && f.Length > 1) int.TryParse(f[1], NumberStyles.Integer, Inv, out setCount);
            else if (f[0] == "set" && f.Length > 2 && int.TryParse(f[2], NumberStyles.Integer, Inv, out int s)) map[f[1]] = s;
        }
        if (setCount < 1 && map.Count == 0) return null;
        return (Math.Clamp(setCount, 1, 8), map);
    }

    /// <summary>The extras, or null when the file has none (or can't be read).</summary>
    public static Extras? LoadExtras(string path)
    {
        var lines = Lines(path);
        int at = lines?.FindIndex(f => f[0] == "extras") ?? -1;
        if (at < 0) return null;
        var x = new Extras();
        foreach (var f in lines!.Skip(at + 1))
        {
            if (f[0] == "color" && f.Length > 2) x.Colors[f[1]] = f[2];
            else if (f[0] == "axis" && f.Length > 1) x.OwnAxis.Add(f[1]);
            else if (f[0] == "scale" && f.Length > 3
                     && double.TryParse(f[2], NumberStyles.Float, Inv, out double min)
                     && double.TryParse(f[3], NumberStyles.Float, Inv, out double max))
                x.Scales[f[1]] = (min, max);
        }
        return x;
    }

    private static List<string[]>? Lines(string path)
    {
        try { return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.TrimEnd('\r').Split('\t')).ToList(); }
        catch { return null; }
    }
}

/// <summary>The template last saved or loaded, applied to each log opened after it.</summary>
public static class GraphTemplateStore
{
    private const string Key = "LogViewerTemplate";

    public static string? LastTemplate()
    {
        string s = AppSettings.GetString(Key, "");
        return s.Length > 0 ? s : null;
    }

    public static void Remember(string path) => AppSettings.SetString(Key, path);
}
