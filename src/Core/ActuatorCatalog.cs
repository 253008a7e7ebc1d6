/*
 * The actuator tests and adaptations known per control unit, read from three CSV tables in the data
 * folder (lines starting with # are comments, identifiers in hex):
 *   actuator_index.csv     platform,ecu,F19E,part number        (autoselect: identity -> control unit)
 *   actuator_routines.csv  platform,ecu,kind,name,sid,identifier,control,session,security,source,recovered,data
 *   actuator_params.csv    platform,ecu,identifier,result,name,min,max,unit,options (;-separated)
 * A control unit is named "platform / ecu". A typed identity is tried as an F19E first, then as a part number.
 */
using System.Globalization;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Core;

/// <summary>An input or result field of a test, as the catalog describes it.</summary>
public sealed class ActuatorParam
{
    public string Name { get; init; } = "";
    public double? Min { get; init; }
    public double? Max { get; init; }
    public string Unit { get; init; } = "";
    public List<string>? Enum { get; init; }
}

public sealed class ActuatorCatalog
{
    private readonly object _lk = new();
    private readonly List<string[]> _index = [], _params = [];
    private readonly List<ActuatorTest> _tests = [];

    public bool Loaded { get; private set; }
    public string Error { get; private set; } = "";

    public void EnsureLoaded()
    {
        lock (_lk)
        {
            if (Loaded) return;
            var routines = Rows("actuator_routines.csv");
            if (routines.Count == 0) { Error = "actuator_routines.csv missing or empty"; return; }
            _index.AddRange(Rows("actuator_index.csv"));
            _params.AddRange(Rows("actuator_params.csv"));
            foreach (var f in routines)
                _tests.Add(new ActuatorTest
                {
                    Platform = f[0], Ecu = f[1], Kind = f[2], Name = f[3], SidByte = Hex(f[4]),
                    Identifier = f[5].Length > 0 ? Hex(f[5]) : -1, ControlType = f[6].Length > 0 ? Hex(f[6]) : -1,
                    Session = f[7], Security = f[8] == "1", Source = f[9], IsRecovered = f[10] == "1",
                    Data = Convert.FromHexString(f[11].Replace(" ", "")),
                });
            Loaded = true;
            Error = "";
        }
    }

    /// <summary>The tests of the control unit that <paramref name="f19e"/> or else <paramref name="part"/> identifies.</summary>
    public List<ActuatorTest> ForEcu(string f19e, string part, ref string resolved) => ForEcu(f19e, part, "", "", ref resolved);

    /// <summary>The tests of <paramref name="platform"/> / <paramref name="ecu"/>; when those are empty, of the
    /// control unit the identity names. <paramref name="resolved"/> gets "platform / ecu", or stays as it was.</summary>
    public List<ActuatorTest> ForEcu(string f19e, string part, string platform, string ecu, ref string resolved)
    {
        if (platform.Length == 0 || ecu.Length == 0)
        {
            var hit = Find(2, f19e) ?? Find(3, part);
            if (hit == null) return [];
            (platform, ecu) = (hit[0], hit[1]);
        }
        var list = _tests.Where(t => t.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase) && t.Ecu.Equals(ecu, StringComparison.OrdinalIgnoreCase)).ToList();
        if (list.Count > 0) resolved = platform + " / " + ecu;
        return list;
    }

    public List<ActuatorParam> ParamsFor(ActuatorTest t, bool result) =>
        _params.Where(f => f[0].Equals(t.Platform, StringComparison.OrdinalIgnoreCase) && f[1].Equals(t.Ecu, StringComparison.OrdinalIgnoreCase)
                           && Hex(f[2]) == t.Identifier && (f[3] == "1") == result)
            .Select(f => new ActuatorParam
            {
                Name = f[4], Min = Num(f[5]), Max = Num(f[6]), Unit = f[7],
                Enum = f[8].Length > 0 ? [.. f[8].Split(';')] : null,
            }).ToList();

    /// <summary>The index row whose column <paramref name="col"/> equals the key, ignoring case and spaces.</summary>
    private string[]? Find(int col, string key)
    {
        key = key.Replace(" ", "");
        return key.Length == 0 ? null
            : _index.FirstOrDefault(f => f[col].Replace(" ", "").Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    private static List<string[]> Rows(string file) =>
        [.. AppData.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith('#'))
            .Select(l => CsvUtil.Split(l).Select(s => s.Trim()).Concat(Enumerable.Repeat("", 12)).ToArray())];

    private static int Hex(string s) => int.Parse(s.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    private static double? Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
