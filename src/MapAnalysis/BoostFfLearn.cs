/*
 * Learns the boost feed-forward duty map (boost setpoint x engine speed -> duty) from a log. The map
 * lives in the flash image as a record per set, sets 1024 bytes apart from the map base; a record
 * is little-endian u16: NX, NY, the X axis (boost, hPa x 12.8), the Y axis (rpm x 2), then the
 * NY x NX duty cells row by row (100 % = 65536). Each usable log row (inside the learn window,
 * boost setpoint steady, duty not pinned at 0 or 100 %) adds its duty target to the four cells
 * around it with bilinear weights. The target is the addon's own output (boost_ff_out +
 * boost_pid_trim) where it was driving (boost_mode = 1, REFINE), else the logged duty (SEED). A cell
 * whose weight reaches the minimum support moves by Rate of the way to its weighted mean target;
 * every other cell keeps its value.
 */
using System.Buffers.Binary;

namespace J2534RamLogger.Core;

public static class BoostFfLearn
{
    internal const int SetStride = 1024;
    internal const double DutyPerRaw = 100.0 / 65536, HpaPerRaw = 0.078125, RpmPerRaw = 0.5;

    /// <summary>The engine-speed channels, in the order they are preferred.</summary>
    public static readonly string[] C_RPM_NAMES = ["nmot_w", "Epm_nEng"];

    public sealed class Options
    {
        public int MapBase, Set;
        public double Rate = 0.6, MinSupport = 3, MaxDPvds = 150, MinRpm, MaxRpm = 8000, MinBoost, MaxBoost = 3500;
    }

    /// <summary>One map record as stored (raw axes and cells) and where it starts.</summary>
    public sealed class MapRecord
    {
        public int Addr, NX, NY;
        public int[] XAxis = [], YAxis = [];
        public int[,] Data = new int[0, 0];
    }

    public sealed class CellRow
    {
        public int IX, IY, Rpm, BoostHpa;
        public double OldPct, NewPct, DeltaPct, Support;
    }

    public sealed class Candidate
    {
        public int Base, NX, NY, Sets;
        public double XMin, XMax, YMin, YMax;
    }

    public sealed class Result
    {
        public string? Error, RpmChannel;
        public MapRecord Rec = new();
        public bool HaveAddon;
        public int Total, Refine, Seed, OutOfWindow, Clamped, Transient, TotalCells, CellsWithSupport, CellsChanged, Untouched;
        public double[,] Support = new double[0, 0];
        public List<CellRow> Rows = [];
    }

    /// <summary>The first of <paramref name="names"/> the log carries, or null.</summary>
    public static string? PickChannel(Dictionary<string, double[]> log, string[] names) => names.FirstOrDefault(log.ContainsKey);

    /// <summary>A record at <paramref name="at"/>: dims 2..64, both axes strictly ascending, all of it inside the image.</summary>
    private static MapRecord? ReadRecord(byte[] img, int at)
    {
        if (at < 0 || at + 4 > img.Length) return null;
        int nx = U16(img, at), ny = U16(img, at + 2);
        if (nx < 2 || nx > 64 || ny < 2 || ny > 64 || at + 4 + 2L * (nx + ny + nx * ny) > img.Length) return null;
        var r = new MapRecord { Addr = at, NX = nx, NY = ny, XAxis = new int[nx], YAxis = new int[ny], Data = new int[ny, nx] };
        for (int i = 0; i < nx; i++) r.XAxis[i] = U16(img, at + 4 + 2 * i);
        for (int i = 0; i < ny; i++) r.YAxis[i] = U16(img, at + 4 + 2 * (nx + i));
        for (int i = 1; i < nx; i++) if (r.XAxis[i] <= r.XAxis[i - 1]) return null;
        for (int i = 1; i < ny; i++) if (r.YAxis[i] <= r.YAxis[i - 1]) return null;
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++) r.Data[y, x] = U16(img, CellAt(r, x, y));
        return r;
    }

    private static int CellAt(MapRecord r, int x, int y) => r.Addr + 4 + 2 * (r.NX + r.NY + y * r.NX + x);
    private static int U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));

    /// <summary>Every record in the image (at even offsets) that starts a run of same-sized sets, most sets first; runs counted up to <paramref name="maxSets"/>.</summary>
    public static List<Candidate> FindMaps(byte[] img, int maxSets)
    {
        var found = new List<Candidate>();
        for (int at = 0; at + 4 <= img.Length; at += 2)
        {
            var r = ReadRecord(img, at);
            if (r == null || ReadRecord(img, at - SetStride) is { } prev && prev.NX == r.NX && prev.NY == r.NY) continue;
            int sets = 1;
            while (sets < maxSets && ReadRecord(img, at + sets * SetStride) is { } next && next.NX == r.NX && next.NY == r.NY) sets++;
            found.Add(new Candidate
            {
                Base = at, NX = r.NX, NY = r.NY, Sets = sets,
                XMin = r.XAxis[0] * HpaPerRaw, XMax = r.XAxis[^1] * HpaPerRaw, YMin = r.YAxis[0] * RpmPerRaw, YMax = r.YAxis[^1] * RpmPerRaw,
            });
        }
        return found.OrderByDescending(c => c.Sets).ToList();
    }

    public static Result Learn(byte[] image, Dictionary<string, double[]> log, int samples, Options opt)
    {
        var res = new Result { Total = samples, RpmChannel = PickChannel(log, C_RPM_NAMES) };
        int at = opt.MapBase + opt.Set * SetStride;
        var rec = ReadRecord(image, at);
        if (rec == null) { res.Error = "no map record at 0x" + at.ToString("X6") + " (set " + opt.Set + ")."; return res; }
        log.TryGetValue("pvds_w_msg", out var pvds);
        double[]? rpm = res.RpmChannel == null ? null : log[res.RpmChannel];
        double[]? duty = log.GetValueOrDefault("boost_final") ?? log.GetValueOrDefault("tvldst_w_msg");
        log.TryGetValue("boost_ff_out", out var ff);
        log.TryGetValue("boost_pid_trim", out var trim);
        log.TryGetValue("boost_mode", out var mode);
        res.HaveAddon = ff != null && trim != null;
        if (pvds == null || rpm == null || duty == null && !res.HaveAddon)
        { res.Error = "the log lacks " + (pvds == null ? "pvds_w_msg" : rpm == null ? "an engine-speed channel" : "a duty channel") + "."; return res; }

        int nx = rec.NX, ny = rec.NY;
        var xs = rec.XAxis.Select(v => v * HpaPerRaw).ToArray();
        var ys = rec.YAxis.Select(v => v * RpmPerRaw).ToArray();
        var sum = new double[ny, nx];
        res.Rec = rec; res.TotalCells = nx * ny; res.Support = new double[ny, nx];
        for (int i = 0; i < samples && i < pvds.Length && i < rpm.Length; i++)
        {
            double b = pvds[i], n = rpm[i];
            bool refine = res.HaveAddon && mode != null && i < mode.Length && Math.Round(mode[i]) == 1;
            double target = refine ? At(ff!, i) + At(trim!, i) : duty == null ? double.NaN : At(duty, i);
            if (!(n >= opt.MinRpm && n <= opt.MaxRpm && b >= opt.MinBoost && b <= opt.MaxBoost) || double.IsNaN(target)) { res.OutOfWindow++; continue; }
            if (i > 0 && Math.Abs(b - pvds[i - 1]) > opt.MaxDPvds) { res.Transient++; continue; }
            if (target <= 0 || target >= 100) { res.Clamped++; continue; }
            BoostFf.Spread(xs, ys, b, n, target, res.Support, sum);
            if (refine) res.Refine++; else res.Seed++;
        }
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                double s = res.Support[y, x];
                if (s <= 0 || s < opt.MinSupport) continue;
                res.CellsWithSupport++;
                double old = rec.Data[y, x] * DutyPerRaw;
                int raw = (int)Math.Clamp(Math.Round((old + opt.Rate * (sum[y, x] / s - old)) / DutyPerRaw), 0, 65535);
                if (raw == rec.Data[y, x]) continue;
                rec.Data[y, x] = raw;
                res.Rows.Add(new CellRow
                {
                    IX = x, IY = y, Rpm = (int)Math.Round(ys[y]), BoostHpa = (int)Math.Round(xs[x]),
                    OldPct = old, NewPct = raw * DutyPerRaw, DeltaPct = raw * DutyPerRaw - old, Support = s,
                });
            }
        res.CellsChanged = res.Rows.Count;
        res.Untouched = res.TotalCells - res.CellsWithSupport;
        return res;
    }

    private static double At(double[] a, int i) => i < a.Length ? a[i] : double.NaN;

    /// <summary>Writes the record's cells back into the image at its own address.</summary>
    public static void WriteRecord(byte[] img, MapRecord rec)
    {
        for (int y = 0; y < rec.NY; y++)
            for (int x = 0; x < rec.NX; x++)
                BinaryPrimitives.WriteUInt16LittleEndian(img.AsSpan(CellAt(rec, x, y)), (ushort)rec.Data[y, x]);
    }
}
