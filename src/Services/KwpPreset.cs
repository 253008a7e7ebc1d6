/*
 * Defines the fixed set of ECU connection presets and the lookups tied to them, plus small picker
 * records and the store for the last used adapter. Each preset carries addressing (Tx/Rx), bus
 * flags and an optional measurement section; pickers read the static All array, filtered by
 * ForMake. DtcSectionsFor and ClearRequestFor switch on exact section strings, so a section name
 * must match character for character in MeasSection, Me7KlineSections and those switches, and
 * AllMe7DtcSections must keep every key DtcSectionsFor can return. LastDeviceStore caches one JSON
 * file per process: Save writes through the cache, and PickFrom and IsLast read from it.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// One-click diagnostic presets. Single source of truth for every picker (Connect's ECU
/// dropdown, the read-menu Custom section) instead of re-typing CAN IDs per window.
/// </summary>
public sealed record KwpPreset(
    string Name,
    Make Make,
    bool Kline,
    uint Tx,
    uint Rx,
    string? MeasSection,
    bool Iso9141 = false,
    bool BmwFast = false,
    uint Me7UnlockConst = 0,
    bool Kw1281 = false,
    string Module = "Engine",
    bool Tp20 = false
)
{
    /// <summary>
    /// Generic K-line engine preset: MeasSection is null, so it supplies no fixed section to
    /// DtcSectionsFor or ClearRequestFor; Me7KlineSections holds the candidate section names for
    /// this case.
    /// </summary>
    public static readonly KwpPreset Me7Kline = new(
        "Porsche ME7 (996 / 997) · K-line", Make.Porsche,
        Kline: true, Tx: 0x11, Rx: 0xF1, MeasSection: null, Me7UnlockConst: 0x00499254);

    /// <summary>
    /// The only preset whose MeasSection is one of the switch cases below, so it alone yields DTC
    /// keys (bosch_me782, dura_ME781T) and the clear request [0x14, 0xFF, 0x00] straight from its
    /// own section.
    /// </summary>
    public static readonly KwpPreset Me781TCan = new(
        "Porsche 997 Turbo ME7.8.1T · CAN (5F0→6F0)", Make.Porsche,
        Kline: false, Tx: 0x5F0, Rx: 0x6F0, MeasSection: "Engine · ME781T 997TT [Durametric]",
        Me7UnlockConst: 0x00499255);

    public static readonly KwpPreset MiniEms2 = new(
        "Mini R53 EMS2000 · K-line (ISO 9141-2)", Make.Bmw,
        Kline: true, Tx: 0x33, Rx: 0xF1, MeasSection: null, Iso9141: true);

    /// <summary>
    /// Its MeasSection is no case of DtcSectionsFor or ClearRequestFor, so it gets an empty key
    /// array and a null clear request; BmwFast also makes SupportsAdvanced and IsKwpKline false.
    /// </summary>
    public static readonly KwpPreset MiniEms2k = new(
        "Mini R53 EMS2000 extended · K-line (BMW-FAST)", Make.Bmw,
        Kline: true, Tx: 0x13, Rx: 0xF7, MeasSection: "bmw_sgbd::ems2k", BmwFast: true);

    public static readonly KwpPreset VagMe7Kline = new(
        "VAG ME7 (S4 / A4 / A6 / TT / Golf …) · K-line", Make.Vag,
        Kline: true, Tx: 0x11, Rx: 0xF1, MeasSection: null);

    /// <summary>
    /// Kw1281 together with Module "ABS" makes IsEngine and SupportsAdvanced false and
    /// NeedsSerialCable true; Tx is the module address named in the label.
    /// </summary>
    public static readonly KwpPreset VagAbsKline = new(
        "VAG ABS · K-line (KW1281, address 03)", Make.Vag,
        Kline: true, Tx: 0x03, Rx: 0xF1, MeasSection: null, Kw1281: true,
        Module: "ABS");

    public static readonly KwpPreset VagClusterKline = new(
        "VAG Instrument cluster · K-line (KW1281, address 17)", Make.Vag,
        Kline: true, Tx: 0x17, Rx: 0xF1, MeasSection: null, Kw1281: true,
        Module: "Instrument cluster");

    /// <summary>
    /// No derived property reads Tp20, so SupportsAdvanced is true here, as for any engine preset
    /// without Iso9141, BmwFast or Kw1281.
    /// </summary>
    public static readonly KwpPreset VagMed9Tp20 = new(
        "VAG MED9.1 (Audi S3 8P · 2.0 TFSI …) · TP2.0 (CAN)", Make.Vag,
        Kline: false, Tx: 0x01, Rx: 0x00, MeasSection: null, Tp20: true);

    /// <summary>
    /// Declared last but placed third in All, after the CAN variant; All, not declaration order,
    /// sets the order ForMake returns and pickers show.
    /// </summary>
    public static readonly KwpPreset Me781TKline = new(
        "Porsche 997 Turbo ME7.8.1T · K-line", Make.Porsche,
        Kline: true, Tx: 0x11, Rx: 0xF1, MeasSection: null,
        Me7UnlockConst: 0x00499255);

    /// <summary>
    /// A preset left out of this array is never returned by ForMake.
    /// </summary>
    public static readonly KwpPreset[] All = [Me7Kline, Me781TCan, Me781TKline, VagMe7Kline, VagMed9Tp20, VagAbsKline, VagClusterKline, MiniEms2, MiniEms2k];

    /// <summary>
    /// The measurement-section names the generic ME7 K-line preset probes.
    /// </summary>
    public static readonly string[] Me7KlineSections =
    [
        "Engine · ME72 996 [Durametric]",
        "Engine · ME78 996 987 [Durametric]",
        "Engine · ME781 997 [Durametric]",
        "Engine · ME78T [Durametric]",
        "Engine · ME781 997 [PIWIS2]",
        "Engine · ME78 997 987 [PIWIS2 unverified]",
    ];

    /// <summary>
    /// Every section key <see cref="DtcSectionsFor"/> can return.
    /// </summary>
    public static readonly string[] AllMe7DtcSections =
    [
        "bosch_me72",
        "bosch_me78",
        "bosch_me781_0710",
        "bosch_me782",
        "dura_ME72",
        "dura_ME78",
        "dura_ME781",
        "dura_ME78T",
        "dura_ME781T",
    ];

    /// <summary>The presets of one make, in <see cref="All"/> order.</summary>
    public static KwpPreset[] ForMake(Make make) => All.Where(p => p.Make == make).ToArray();

    /// <summary>
    /// Exact, case-sensitive match on Module; presets that omit Module get "Engine" from the
    /// default and count as engine ECUs.
    /// </summary>
    public bool IsEngine => Module == "Engine";

    /// <summary>
    /// Engine ECUs that speak plain KWP2000 (no ISO 9141, BMW-FAST or KW1281).
    /// </summary>
    public bool SupportsAdvanced => IsEngine && !Iso9141 && !BmwFast && !Kw1281;

    /// <summary>
    /// Family key of an identified ECU: the letters and digits of its ECU name (else its VIN),
    /// prefixed with "Me7Family_"; empty when there are none.
    /// </summary>
    public static string FamilyKey(KwpIdentity ident)
    {
        // Falls back to the VIN only when the ECU name is null, empty or whitespace; a null ident
        // gives an empty source through the null-conditional chain.
        var source = !string.IsNullOrWhiteSpace(ident?.EcuName) ? ident.EcuName : ident?.Vin ?? "";
        var sb = new System.Text.StringBuilder();
        foreach (var c in source)
        {
            // Keeps only letters and digits, e.g. ECU name "ME7.8.1 T" gives "ME781T" and the key
            // "Me7Family_ME781T".
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        // Returns empty rather than the bare prefix when nothing survives, e.g. an ECU name of
        // only punctuation, since the VIN is not consulted then.
        return sb.Length == 0 ? "" : "Me7Family_" + sb.ToString();
    }

    /// <summary>
    /// Fault-code catalog section keys for the live DTC view. Empty array = unknown platform.
    /// </summary>
    public static string[] DtcSectionsFor(string measSection) => measSection switch
    {
        "Engine · ME72 996 [Durametric]" => ["bosch_me72", "dura_ME72"],
        "Engine · ME78 996 987 [Durametric]" or "Engine · ME78 997 987 [PIWIS2 unverified]" => ["bosch_me78", "dura_ME78"],
        "Engine · ME781 997 [Durametric]" or "Engine · ME781 997 [PIWIS2]" =>
            ["bosch_me781_0710", "dura_ME781"],
        "Engine · ME78T [Durametric]" => ["bosch_me78", "dura_ME78T"],
        "Engine · ME781T 997TT [Durametric]" => ["bosch_me782", "dura_ME781T"],
        _ => [],
    };

    /// <summary>
    /// The "clear fault codes" request the live DTC view sends when clearing. Null = not a
    /// supported clear target.
    /// </summary>
    public static byte[]? ClearRequestFor(string measSection) => measSection switch
    {
        "Engine · ME781T 997TT [Durametric]" => [0x14, 0xFF, 0x00],
        "Engine · ME78 996 987 [Durametric]" or "Engine · ME72 996 [Durametric]"
            or "Engine · ME781 997 [Durametric]" or "Engine · ME78T [Durametric]"
            or "Engine · ME781 997 [PIWIS2]" or "Engine · ME78 997 987 [PIWIS2 unverified]" => [0x14, 0x00, 0x00],
        _ => null,
    };

    /// <summary>
    /// Advice shown when the ECU didn't answer on the generic CAN preset.
    /// </summary>
    public static string SilentGenericCanAdvice() =>
        "The ECU didn't answer on the generic CAN preset (UDS on 0x7E0 → 0x7E8). " +
        $"A 996 / 997 / Boxster / Cayman Bosch ME7 DME is KWP2000, not UDS: disconnect, " +
        $"pick \"{Me781TCan.Name}\" (997 Turbo) or \"{Me7Kline.Name}\" (996 / 997 NA) in " +
        "the KWP ECU list, then connect again.";

    /// <summary>True for plain KWP-over-K-line presets (not ISO 9141, BMW-FAST or KW1281).</summary>
    public bool IsKwpKline => Kline && !Iso9141 && !BmwFast && !Kw1281;

    /// <summary>
    /// True when this preset needs a serial cable — KW1281 (VW cluster/ABS).
    /// </summary>
    public bool NeedsSerialCable => Kw1281;

    /// <summary>
    /// Pickers that display the record itself show only Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// K-line wake-up selection options for the KWP probe / the connect flow's strategy retry.
/// </summary>
public sealed record KwpInitChoice(KlineInit Mode, string Label)
{
    /// <summary>
    /// Array order is the order any picker bound to All lists the choices.
    /// </summary>
    public static readonly KwpInitChoice[] All =
    [
        new(KlineInit.Auto, "Auto (fast → slow → double)"),
        new(KlineInit.Fast, "Fast init"),
        new(KlineInit.Slow, "Slow init (5-baud)"),
        new(KlineInit.Double, "Double slow init (cluster on K-line)"),
    ];

    public override string ToString() => Label;
}

/// <summary>
/// One vehicle-family entry of the live toolset selector: the measurement-catalog section
/// behind it + how many channels it resolves.
/// </summary>
public sealed record KwpFamilyChoice(string Section, string Label, int Channels)
{
    /// <summary>
    /// e.g. Label "ME781" with 412 channels shows as "ME781  (412 channels)", with two spaces
    /// before the count.
    /// </summary>
    public override string ToString() => $"{Label}  ({Channels} channels)";
}

/// <summary>
/// Remembers the last connected OBD adapter (name + J2534 device identifier) so it is preselected on
/// every launch instead of the top alphabetical entry.
/// </summary>
public static class LastDeviceStore
{
    /// <summary>
    /// Per-user local app-data path, the same folder LastOpenFolderService uses by default; the
    /// file holds a single adapter entry.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalsatixLogger", "last_device.json");

    /// <summary>
    /// JSON shape of the file; the empty-string defaults keep Name and Identifier non-null when a
    /// file lacks either property.
    /// </summary>
    private sealed class Saved
    {
        public string Name { get; set; } = "";
        public string Identifier { get; set; } = "";
    }

    /// <summary>
    /// _cached and _loaded form a process-wide cache: once _loaded is true, Load never reads the
    /// disk again, and Save replaces the cached entry.
    /// </summary>
    private static Saved? _cached;
    private static bool _loaded;

    private static Saved? Load()
    {
        if (_loaded) return _cached;
        // Set before reading, so a missing or unreadable file is tried only once per process and
        // later calls return null.
        _loaded = true;
        try
        {
            // Corrupt JSON or I/O errors fall into the catch and leave no saved device.
            if (File.Exists(SettingsPath))
                _cached = System.Text.Json.JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsPath));
        }
        catch { _cached = null; }
        return _cached;
    }

    public static void Save(DeviceInfo d)
    {
        // Cache updated first, so IsLast and PickFrom see the new adapter even if the write below
        // fails.
        _cached = new Saved { Name = d.Name, Identifier = d.Identifier };
        _loaded = true;
        try
        {
            // Creates the settings folder on first save; any failure is swallowed and only the
            // in-memory value survives.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(_cached));
        }
        catch { /* best-effort */ }
    }

    public static bool IsLast(DeviceInfo d)
    {
        var s = Load();
        // Matches on identifier, or on name when a non-empty name was saved; an empty saved name
        // never matches by name.
        return s != null && (d.Identifier == s.Identifier || (s.Name.Length > 0 && d.Name == s.Name));
    }

    /// <summary>The last-used adapter from a freshly enumerated list (identifier preferred, else name).</summary>
    public static DeviceInfo? PickFrom(IEnumerable<DeviceInfo> devices)
    {
        var s = Load();
        if (s == null) return null;
        // Materialized because the list is scanned twice.
        var list = devices.ToList();
        // An identifier match anywhere in the list wins over an earlier name match, e.g. with
        // adapter A sharing only the name and adapter B sharing the identifier, B is picked.
        return list.FirstOrDefault(d => d.Identifier == s.Identifier)
               ?? list.FirstOrDefault(d => s.Name.Length > 0 && d.Name == s.Name);
    }
}
