/*
 * Remembers the scaling that a scaled definition (an .a2l, or a "damos" map pack) declares for each
 * map, per definition ("profile", its file name), so a later address-only map pack can borrow it
 * for a map of the same name. Kept in map_scales.json under local application data, beside the
 * settings.
 */
using System.Text.Json;

namespace J2534RamLogger;

public static class MapScaleMemory
{
    public sealed record Remembered(string Profile, MapPack.MapDef Def);

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private static Dictionary<string, List<MapPack.MapDef>>? _all;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "map_scales.json");

    private static Dictionary<string, List<MapPack.MapDef>> All()
    {
        if (_all != null) return _all;
        try { _all = JsonSerializer.Deserialize<Dictionary<string, List<MapPack.MapDef>>>(File.ReadAllText(FilePath), Json); }
        catch { /* none yet, or unreadable: start empty */ }
        return _all ??= new();
    }

    /// <summary>Stores the profile's maps that have an address (replacing what it had); how many.</summary>
    public static int Remember(string profile, List<MapPack.MapDef> defs)
    {
        var keep = defs.Where(d => d.HasAddr && d.Name.Length > 0).ToList();
        All()[profile] = keep;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_all, Json));
        }
        catch { /* kept for this session only */ }
        return keep.Count;
    }

    /// <summary>Every remembered map whose name or id matches (ignoring case).</summary>
    public static List<Remembered> LookupAll(string name) =>
        All().SelectMany(p => p.Value.Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(d.IdName, name, StringComparison.OrdinalIgnoreCase))
                                     .Select(d => new Remembered(p.Key, d))).ToList();

    public static int Count() => All().Values.Sum(l => l.Count);
}
