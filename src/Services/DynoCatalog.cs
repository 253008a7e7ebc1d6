/*
 * The dyno / roller-mode catalog, from two CSV files in the data folder (# starts a comment, ids hex):
 *   dyno_catalog.csv  brand,platform,ecu,role,req,resp,write kind,write DID,status DID,on (1 axle),
 *                     on (2 axles),off,write on deactivate,axle DID,axle byte (1),axle byte (2),priority,provenance,source
 *   dyno_axle.csv     platform,req,routine,inferred,note   (a platform's 1-/2-axle routine)
 */
using System.Globalization;
using J2534RamLogger.Core.Services;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>A platform's separate 1-/2-axle routine.</summary>
public sealed record DynoAxle(uint Req, int Routine, bool Inferred, string Note);

public sealed class DynoCatalog
{
    private readonly List<DynoModule> _rows = [];
    private readonly List<(string Platform, DynoAxle Axle)> _axles = [];

    public bool Loaded { get; private set; }
    public int Count => _rows.Count;

    public void EnsureLoaded()
    {
        if (Loaded) return;
        foreach (var f in Rows("dyno_catalog.csv"))
            _rows.Add(new DynoModule
            {
                Brand = f[0], Platform = f[1], Ecu = f[2], Role = f[3], ReqId = (uint)Hex(f[4]), RespId = (uint)Hex(f[5]),
                WriteKind = f[6], WriteDid = f[7], StatusDid = f[8], OnValue1 = (byte)Hex(f[9]), OnValue2 = (byte)Hex(f[10]),
                OffValue = (byte)Hex(f[11]), WriteOnDeactivate = f[12] == "1", AxleConfigDidValue = Hex(f[13]),
                AxleByte1 = (byte)Hex(f[14]), AxleByte2 = (byte)Hex(f[15]), SeqPriority = int.Parse(f[16], CultureInfo.InvariantCulture),
                Provenance = f[17], Source = f[18],
            });
        foreach (var f in Rows("dyno_axle.csv"))
            _axles.Add((f[0], new DynoAxle((uint)Hex(f[1]), Hex(f[2]), f[3] == "1", f[4])));
        Loaded = _rows.Count > 0;
    }

    public List<DynoModule> ForPlatform(string platform)
        => _rows.Where(m => m.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>True when every row of the platform is only inferred.</summary>
    public bool PlatformInferred(string platform) => ForPlatform(platform) is { Count: > 0 } l && l.All(m => m.IsInferred);

    /// <summary>True when the platform switches roller mode with one functional broadcast.</summary>
    public bool IsFunctionalRoller(string platform) => ForPlatform(platform).Any(m => m.WriteKind == "functional");

    /// <summary>True when an attested row of the platform carries a 1-/2-axle configuration write.</summary>
    public bool HasConfigAxle(string platform) => ForPlatform(platform).Any(m => m.HasAxleConfig && m.IsAttested);

    public DynoAxle? AxleFor(string platform)
        => _axles.FirstOrDefault(a => a.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase)).Axle;

    private static IEnumerable<string[]> Rows(string file) =>
        AppData.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith('#'))
            .Select(l => CsvUtil.Split(l).Select(s => s.Trim()).Concat(Enumerable.Repeat("", 19)).ToArray());

    private static int Hex(string s) => s.Length == 0 ? 0 : int.Parse(s.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
