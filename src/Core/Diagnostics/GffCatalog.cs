/*
 * The guided fault-finding (GFF) data, read offline from two files in the data folder.
 * gff_dossiers.csv.gz is a gzipped CSV (CsvUtil's dialect) whose first field names the record:
 *   dossier,DI id,DTCs (;-separated),title,platforms,tree file,preconditions,fault-set conditions,fault effects,tools,maintenance
 *   fault,DTC,ECUs (;-separated),repair procedure,actuator tests
 *   setpoint,DI id,name,value,unit
 *   bound,DI id or DTC,name,spec,DID
 *   figure,DTC,caption
 * gff_trees.pack.gz is a gzipped text pack of decision-tree XML files, each led by a line "#file NAME".
 * Both load once, on first use; a missing or broken file leaves the catalog empty with Error set.
 */
using System.IO.Compression;
using System.Text;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Core.Diagnostics;

/// <summary>A fault dossier: the guided procedure for one or more DTCs.</summary>
public sealed class GffDossier
{
    public string DiId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Platforms { get; init; } = "";
    public string TreeFile { get; init; } = "";
    public string Preconditions { get; init; } = "";
    public string FaultSetConditions { get; init; } = "";
    public string FaultEffects { get; init; } = "";
    public string Tools { get; init; } = "";
    public string MaintenanceLink { get; init; } = "";
}

/// <summary>One DTC paired with the dossier that covers it.</summary>
public sealed class GffDtcEntry
{
    public string Dtc { get; init; } = "";
    public GffDossier? Dossier { get; init; }
}

/// <summary>A factory specification value of a dossier.</summary>
public sealed class Setpoint
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public string Unit { get; init; } = "";
}

public sealed class GffCatalog
{
    public sealed class BoundSetpoint
    {
        public string Name { get; init; } = "";
        public string Spec { get; init; } = "";
        public string Did { get; init; } = "";
    }

    public sealed class FaultInfo
    {
        public string RepairProcedure { get; init; } = "";
        public string Ecus { get; init; } = "";
        public int NActuators { get; init; }
        public int NSetpoints { get; init; }
        public int NImages { get; init; }
    }

    public sealed class GffImage
    {
        public string Caption { get; init; } = "";
    }

    private readonly object _lk = new();
    private bool _loaded;
    private readonly List<GffDtcEntry> _entries = [];
    private readonly Dictionary<string, string[]> _faults = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Setpoint>> _setpoints = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<BoundSetpoint>> _bound = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<GffImage>> _images = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _trees = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Why the data could not be read; empty when it was.</summary>
    public string Error { get; private set; } = "";

    public List<GffDtcEntry> AllDtcEntries() { Load(); return [.. _entries]; }

    public FaultInfo? FaultInfoFor(string dtc)
    {
        Load();
        if (!_faults.TryGetValue(dtc, out var f)) return null;
        return new FaultInfo
        {
            Ecus = f[0], RepairProcedure = f[1],
            NActuators = int.TryParse(f[2], out var n) ? n : 0,
            NSetpoints = BoundForDtc(dtc).Count(),
            NImages = ImagesForDtc(dtc).Count,
        };
    }

    public List<Setpoint> SetpointsFor(string diId) { Load(); return [.. _setpoints.GetValueOrDefault(diId) ?? []]; }
    public IEnumerable<BoundSetpoint> BoundForDi(string diId) { Load(); return _bound.GetValueOrDefault(diId) ?? []; }
    public IEnumerable<BoundSetpoint> BoundForDtc(string dtc) { Load(); return _bound.GetValueOrDefault(dtc) ?? []; }
    public List<GffImage> ImagesForDtc(string dtc) { Load(); return [.. _images.GetValueOrDefault(dtc) ?? []]; }
    public string? TreeXml(string treeFile) { Load(); return _trees.GetValueOrDefault(treeFile); }

    private void Load()
    {
        lock (_lk)
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                foreach (var line in ReadGz("gff_dossiers.csv.gz"))
                {
                    var f = CsvUtil.Split(line);
                    string F(int i) => i < f.Count ? f[i].Trim() : "";
                    switch (F(0))
                    {
                        case "dossier":
                            var d = new GffDossier
                            {
                                DiId = F(1), Title = F(3), Platforms = F(4), TreeFile = F(5), Preconditions = F(6),
                                FaultSetConditions = F(7), FaultEffects = F(8), Tools = F(9), MaintenanceLink = F(10),
                            };
                            foreach (var dtc in F(2).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                _entries.Add(new GffDtcEntry { Dtc = dtc, Dossier = d });
                            break;
                        case "fault": _faults[F(1)] = [F(2), F(3), F(4)]; break;
                        case "setpoint": Add(_setpoints, F(1), new Setpoint { Name = F(2), Value = F(3), Unit = F(4) }); break;
                        case "bound": Add(_bound, F(1), new BoundSetpoint { Name = F(2), Spec = F(3), Did = F(4) }); break;
                        case "figure": Add(_images, F(1), new GffImage { Caption = F(2) }); break;
                    }
                }
                string? name = null;
                var sb = new StringBuilder();
                foreach (var line in ReadGz("gff_trees.pack.gz").Append("#file "))
                {
                    if (!line.StartsWith("#file ")) { sb.AppendLine(line); continue; }
                    if (name != null) _trees[name] = sb.ToString();
                    name = line[6..].Trim();
                    sb.Clear();
                }
            }
            catch (Exception ex) { Error = ex.Message; }
        }
    }

    private static void Add<T>(Dictionary<string, List<T>> map, string key, T item)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(item);
    }

    private static List<string> ReadGz(string file)
    {
        using var s = AppData.OpenData(file) ?? throw new FileNotFoundException(file + " not found");
        using var r = new StreamReader(new GZipStream(s, CompressionMode.Decompress));
        var lines = new List<string>();
        while (r.ReadLine() is { } l) lines.Add(l);
        return lines;
    }
}
