/*
 * The logger pack: ready-made channel configs listed in logger_pack/index.csv in the data folder
 * (kind,title,brand,ecu name,part,file,master). An entry that names a part number fits only that
 * ECU; one without is offered for every ECU of its brand. Materialise copies an entry's file, and
 * its master .ecu/.a2l, into a local folder (refreshing a copy that differs from the pack's) and
 * gives the config's path.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>How a pack entry fits the connected ECU.</summary>
public enum PackFit { NotStated, PartOnly }

public static class LoggerPackService
{
    private const string Folder = "logger_pack";

    public sealed class Entry
    {
        public string Kind { get; init; } = "";
        public string Title { get; init; } = "";
        public string Brand { get; init; } = "";
        public string EcuName { get; init; } = "";
        public string Part { get; init; } = "";
        public string FileName { get; init; } = "";
        public string Master { get; init; } = "";
        public PackFit Fit { get; set; }
        public override string ToString() => Title;
    }

    public static List<Entry> All() =>
        AppData.ReadAllLines(Folder + "/index.csv").Skip(1).Select(CsvUtil.Split).Where(f => f.Count >= 7)
            .Select(f => new Entry { Kind = f[0], Title = f[1], Brand = f[2], EcuName = f[3], Part = f[4], FileName = f[5], Master = f[6] })
            .ToList();

    public static bool CompatibleWithCurrentBrand(Entry e) =>
        e.Brand.Length == 0 || e.Brand.Equals(AppPlatform.BrandString, StringComparison.OrdinalIgnoreCase);

    /// <summary>The brand, whether entries naming no part are offered, the connected ECU's part number
    /// (F187, "" when none was read), and whether entries can be fitted to it.</summary>
    public static (string brand, bool builtins, string focused, bool fitAware) LabelContext
    {
        get
        {
            string part = "";
            if (ConnectionService.Instance.Client?.TryGetCachedIdentity(0xF187, out var r) == true && r is [0x62, _, _, ..])
                part = new string(r[3..].Where(b => b is > 0x20 and < 0x7F).Select(b => (char)b).ToArray());
            return (AppPlatform.BrandString, true, part, part.Length > 0);
        }
    }

    private static string Norm(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>The entries for the focused part first, then (with builtins) those naming no part,
    /// each by title; entries for other parts are left out when fitAware.</summary>
    public static List<Entry> Sectioned(IEnumerable<Entry> entries, string brand, bool builtins, string focused, bool fitAware)
    {
        var list = new List<Entry>();
        foreach (var e in entries.Where(e => e.Brand.Length == 0 || e.Brand.Equals(brand, StringComparison.OrdinalIgnoreCase)))
        {
            if (e.Part.Length == 0) { if (!builtins) continue; e.Fit = PackFit.NotStated; }
            else if (!fitAware || Norm(e.Part) == Norm(focused)) e.Fit = PackFit.PartOnly;
            else continue;
            list.Add(e);
        }
        return list.OrderBy(e => e.Fit == PackFit.PartOnly ? 0 : 1).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string FitText(PackFit fit) => fit == PackFit.PartOnly ? "made for this ECU's part number" : "part number not stated";

    /// <summary>Copies the entry (and its master) out of the pack; null when it can't.</summary>
    public static string? Materialise(Entry e, Action<string> progress)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "packs");
        try
        {
            Directory.CreateDirectory(dir);
            foreach (var name in new[] { e.Master, e.FileName }.Where(n => n.Length > 0))
            {
                using var src = AppData.OpenData(Folder + "/" + name);
                if (src == null) { progress(name + " is missing from the logger pack."); return null; }
                var bytes = new MemoryStream();
                src.CopyTo(bytes);
                // A local copy that already matches the pack's is left as it is.
                string dst = Path.Combine(dir, name);
                if (PackEcuFreshness.Decide(File.Exists(dst), PackEcuFreshness.Sha256Hex(dst),
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes.ToArray()))) != PackEcuAction.Keep)
                    File.WriteAllBytes(dst, bytes.ToArray());
            }
        }
        catch (Exception ex) { progress("Could not unpack " + e.Title + ": " + ex.Message); return null; }
        progress(e.Title + " unpacked.");
        return Path.Combine(dir, e.FileName);
    }
}
