/*
 * The map correctors' math (boost feed-forward, lambda fuel factor, ignition from knock retard):
 * a map is a Grid (X breakpoints across, Y down, V[y, x]). Correct spreads every logged sample that
 * passes the gates over the four cells around it with bilinear weights, as the ECU reads the map,
 * and per cell takes the weighted mean of the closed-loop term (times the scale). A cell with at
 * least minW weight moves by damp x that mean, capped to maxDown..maxUp; the others stay as they
 * are. Also the text side: axes and cell blocks pasted from a map editor, and TSV for the clipboard.
 */
using System.Globalization;
using System.Text;

namespace J2534RamLogger;

public static class BoostFf
{
    public sealed class Grid
    {
        public double[] X = [];
        public double[] Y = [];
        public double[,] V = new double[0, 0];
        public int NX => X.Length;
        public int NY => Y.Length;
    }

    /// <summary>Which samples count: X and Y at least MinX / MinY, and with Steady, |dY/dt| at most SteadyMaxSlope (per second).</summary>
    public sealed class Gates
    {
        public double MinX, MinY, SteadyMaxSlope;
        public bool Steady;
    }

    public sealed class Result
    {
        public Grid Corrected = new();
        public double[,] Delta = new double[0, 0], MeanCl = new double[0, 0], Weight = new double[0, 0];
        public int SamplesUsed, SamplesTotal, SamplesGated, CellsChanged;
        public double MaxAbsDelta;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The numbers in the text (separated by tabs, spaces, line breaks or ';'); a decimal comma reads as a point.</summary>
    public static double[] ParseAxis(string text) => Numbers(text).ToArray();

    private static List<double> Numbers(string line)
    {
        var r = new List<double>();
        foreach (var t in line.Split([' ', '\t', '\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, Inv, out double v)) r.Add(v);
        return r;
    }

    /// <summary>
    /// The cell block: ys.Length lines of xs.Length numbers. With <paramref name="withAxes"/> the block
    /// also carries the X axis as its first line and the Y value at the start of each line, which are
    /// skipped. Null, with the reason in <paramref name="error"/>, when the shape doesn't fit.
    /// </summary>
    public static Grid? ParseGrid(string text, bool withAxes, double[] xs, double[] ys, out string error)
    {
        var rows = text.Split('\n').Select(Numbers).Where(r => r.Count > 0).Skip(withAxes ? 1 : 0)
            .Select(r => withAxes ? r.Skip(1).ToList() : r).ToList();
        error = "";
        if (rows.Count != ys.Length) { error = rows.Count + " line(s) of numbers, expected " + ys.Length + "."; return null; }
        var g = new Grid { X = xs, Y = ys, V = new double[ys.Length, xs.Length] };
        for (int y = 0; y < ys.Length; y++)
        {
            if (rows[y].Count != xs.Length) { error = "Line " + (y + 1) + " has " + rows[y].Count + " number(s), expected " + xs.Length + "."; return null; }
            for (int x = 0; x < xs.Length; x++) g.V[y, x] = rows[y][x];
        }
        return g;
    }

    /// <summary>The cells as tab-separated lines; with names, an X-axis header line and the Y value first on each line.</summary>
    public static string ToTsv(Grid data, bool withNames)
    {
        var sb = new StringBuilder();
        if (withNames) sb.Append("Y \\ X\t").AppendJoin('\t', data.X.Select(v => v.ToString(Inv))).Append('\n');
        for (int y = 0; y < data.NY; y++)
        {
            if (withNames) sb.Append(data.Y[y].ToString(Inv)).Append('\t');
            sb.AppendJoin('\t', Enumerable.Range(0, data.NX).Select(x => data.V[y, x].ToString(Inv))).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// One retard trace from several cylinders: each sample times <paramref name="negSign"/> (so a
    /// retard logged as a positive magnitude turns negative), then the most negative (worst) or the mean.
    /// </summary>
    public static double[] CombineCyl(List<double[]> cyls, bool worst, double negSign)
    {
        int n = cyls.Min(c => c.Length);
        var r = new double[n];
        for (int i = 0; i < n; i++)
        {
            var v = cyls.Select(c => c[i] * negSign).Where(d => !double.IsNaN(d)).ToList();
            r[i] = v.Count == 0 ? double.NaN : worst ? v.Min() : v.Average();
        }
        return r;
    }

    public static Result Correct(Grid map, double[] xs, double[] ys, double[] cl, double[] timeSec, double scale,
        double damp, double minW, double maxDown, double maxUp, Gates gates)
    {
        int nx = map.NX, ny = map.NY;
        var sum = new double[ny, nx];
        var res = new Result { Weight = new double[ny, nx], MeanCl = new double[ny, nx], Delta = new double[ny, nx] };
        int n = Math.Min(xs.Length, Math.Min(ys.Length, cl.Length));
        res.SamplesTotal = n;
        for (int i = 0; i < n; i++)
        {
            double x = xs[i], y = ys[i], c = cl[i] * scale;
            if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(c)) { res.SamplesGated++; continue; }
            bool steady = true;
            if (gates.Steady && i > 0 && timeSec != null && i < timeSec.Length && timeSec[i] > timeSec[i - 1])
                steady = Math.Abs(y - ys[i - 1]) / (timeSec[i] - timeSec[i - 1]) <= gates.SteadyMaxSlope;
            if (x < gates.MinX || y < gates.MinY || !steady) { res.SamplesGated++; continue; }
            Spread(map.X, map.Y, x, y, c, res.Weight, sum);
            res.SamplesUsed++;
        }
        res.Corrected = new Grid { X = map.X, Y = map.Y, V = (double[,])map.V.Clone() };
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                double w = res.Weight[y, x];
                if (w <= 0) continue;
                res.MeanCl[y, x] = sum[y, x] / w;
                if (w < minW) continue;
                double d = Math.Clamp(damp * res.MeanCl[y, x], maxDown, maxUp);
                res.Delta[y, x] = d;
                res.Corrected.V[y, x] += d;
                if (d != 0) res.CellsChanged++;
                res.MaxAbsDelta = Math.Max(res.MaxAbsDelta, Math.Abs(d));
            }
        return res;
    }

    /// <summary>Adds <paramref name="value"/> (into sum) and its weight (into weight) to the four cells around (x, y), bilinearly.</summary>
    internal static void Spread(double[] xAxis, double[] yAxis, double x, double y, double value, double[,] weight, double[,] sum)
    {
        var (x0, fx) = Locate(xAxis, x);
        var (y0, fy) = Locate(yAxis, y);
        for (int dy = 0; dy < 2; dy++)
            for (int dx = 0; dx < 2; dx++)
            {
                double w = (dx == 0 ? 1 - fx : fx) * (dy == 0 ? 1 - fy : fy);
                int cx = Math.Min(x0 + dx, xAxis.Length - 1), cy = Math.Min(y0 + dy, yAxis.Length - 1);
                weight[cy, cx] += w;
                sum[cy, cx] += w * value;
            }
    }

    /// <summary>The breakpoint at or below v and the fraction towards the next; clamped at both ends.</summary>
    private static (int i, double f) Locate(double[] axis, double v)
    {
        if (axis.Length < 2 || v <= axis[0]) return (0, 0);
        if (v >= axis[^1]) return (axis.Length - 1, 0);
        int i = 0;
        while (v >= axis[i + 1]) i++;
        return (i, (v - axis[i]) / (axis[i + 1] - axis[i]));
    }
}
