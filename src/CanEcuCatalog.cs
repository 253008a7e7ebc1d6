/*
 * The CAN modules offered per brand, read from can_ecus.csv in the data folder
 * (brand,name,request id,response id,baud,29-bit,DoIP address, all ids in hex).
 */
using System.Globalization;
using J2534RamLogger.Avalonia;

namespace J2534RamLogger;

public sealed class CanEcu
{
    public string Brand { get; init; } = "";
    public string Name { get; init; } = "";
    public int Req { get; init; }
    public int Resp { get; init; }
    public int Baud { get; init; } = 500000;
    public bool Is29 { get; init; }
    public ushort DoIpAddr { get; init; }

    public override string ToString() => $"{Name}  ({Req:X3} → {Resp:X3})";
}

public sealed class CanEcuCatalog
{
    private readonly List<CanEcu> _all = [];
    private bool _loaded;

    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        foreach (var raw in AppData.ReadAllLines("can_ecus.csv"))
        {
            var f = raw.Split(',');
            if (raw.StartsWith('#') || f.Length < 5 || !int.TryParse(f[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var req))
                continue;
            _all.Add(new CanEcu
            {
                Brand = f[0].Trim(),
                Name = f[1].Trim(),
                Req = req,
                Resp = int.Parse(f[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                Baud = int.Parse(f[4], CultureInfo.InvariantCulture),
                Is29 = f.Length > 5 && f[5].Trim() == "1",
                DoIpAddr = f.Length > 6 && ushort.TryParse(f[6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var a) ? a : (ushort)0,
            });
        }
    }

    public List<CanEcu> ForBrand(string brand)
        => _all.Where(e => e.Brand.Equals(brand, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>A module name from the group digits of a VAG part number ("06K906070" gives "Engine");
    /// empty when the part says nothing.</summary>
    public static string GuessModuleName(string? part)
    {
        var p = (part ?? "").Replace(" ", "").ToUpperInvariant();
        if (p.Length < 6) return "";
        var group = p[3..];
        foreach (var (prefix, name) in Groups)
            if (group.StartsWith(prefix, StringComparison.Ordinal)) return name;
        return "";
    }

    private static readonly (string Prefix, string Name)[] Groups =
    [
        ("906", "Engine"), ("907379", "ABS"), ("907530", "Gateway"), ("927", "Transmission"),
        ("300", "Transmission"), ("920", "Instrument cluster"),
    ];
}
