/*
 * Builds the list of DoIP logical addresses offered for the current platform. Load merges built-in
 * entries with rows from the platform's CSV, keeping the first entry for each address. It falls
 * back to a hard-coded set when the file adds nothing. DefaultFor then picks the module to select
 * first.
 */
using System.Globalization;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// The DoIP logical addresses worth asking for, read from a per-platform CSV with built-in
/// fallbacks when the file yields nothing.
/// </summary>
public static class DoIpModuleCatalog
{
    public static string FileForCurrentPlatform() => AppPlatform.IsPorsche ? "taycan_doip_ecus.csv" : "vag_doip_ecus.csv";

    public static IReadOnlyList<DoIpModule> Load(string file)
    {
        var list = new List<DoIpModule>();
        // On VAG the three verified modules go in first, so a CSV row with one of their addresses
        // is skipped and these names win.
        if (!AppPlatform.IsPorsche) list.AddRange(VagVerified);
        try
        {
            foreach (var raw in AppData.ReadAllLines(file))
            {
                if (raw.Length == 0 || raw[0] == '#') continue;
                var f = raw.Split(',');
                // A row needs at least an address and a name, and the header row is recognised by
                // its first field. Notes come from the last field when there are more than two.
                if (f.Length < 2 || f[0].Trim().Equals("logical_address", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TryParseHex(f[0].Trim(), out var addr) || list.Exists(m => m.Addr == addr)) continue;
                var notes = f.Length > 2 ? f[^1].Trim() : "";
                list.Add(new DoIpModule(addr, f[1].Trim(), notes, null, ""));
            }
        }
        catch { }
        // The fallback applies when the CSV added nothing: zero rows on Porsche, or only the three
        // verified entries on VAG. A read error ends up here too, because the catch keeps the list
        // built so far.
        if (list.Count <= (AppPlatform.IsPorsche ? 0 : VagVerified.Length))
        {
            foreach (var fb in Fallback())
                if (!list.Exists(x => x.Addr == fb.Addr)) list.Add(fb);
        }
        return list;
    }

    public static DoIpModule? DefaultFor(IReadOnlyList<DoIpModule> modules)
    {
        if (modules.Count == 0) return null;
        // Prefers an engine module, then a drive motor, then the first entry. The match is a
        // case-insensitive substring, so "Electric Drive Motor" counts.
        return First(modules, "Engine Control Module") ?? First(modules, "Drive Motor") ?? modules[0];
    }

    static DoIpModule? First(IReadOnlyList<DoIpModule> modules, string needle)
    {
        foreach (var m in modules)
            if (m.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return m;
        return null;
    }

    static readonly DoIpModule[] VagVerified =
    {
        new DoIpModule(0x4076, "Engine Control Module", "powertrain", null, ""),
        new DoIpModule(0x4077, "Transmission Control Module", "transmission", null, ""),
        new DoIpModule(0x4010, "Gateway", "gateway", null, ""),
    };

    static IEnumerable<DoIpModule> Fallback()
    {
        if (AppPlatform.IsPorsche)
        {
            yield return new DoIpModule(0x4010, "Network Gateway", "gateway", null, "");
            yield return new DoIpModule(0x407C, "Electric Drive Motor", "powertrain_hv", null, "");
            yield return new DoIpModule(0x407B, "Battery Control (BMS)", "powertrain_hv", null, "");
            yield return new DoIpModule(0x4044, "HV Battery Charger (OBC)", "powertrain_hv", null, "");
            yield return new DoIpModule(0x40B7, "DC-DC Converter", "powertrain_hv", null, "");
            yield return new DoIpModule(0x4042, "Thermal Management", "powertrain_hv", null, "");
            yield break;
        }
        yield return new DoIpModule(0x1010, "Gateway", "gateway", null, "");
        yield return new DoIpModule(0x3076, "Engine Control Module", "powertrain", null, "");
        yield return new DoIpModule(0x4078, "Engine Control Module", "powertrain", null, "");
        yield return new DoIpModule(0x3077, "Transmission Control Module", "transmission", null, "");
        yield return new DoIpModule(0x407C, "Drive Motor Control Module", "hv_battery", null, "");
    }

    public static bool TryParseHex(string? s, out ushort value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        // An optional 0x prefix is stripped, so "0x4076" and "4076" both parse to 0x4076. Values
        // above FFFF and non-hex text fail.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        return ushort.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }
}
