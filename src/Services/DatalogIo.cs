/*
 * Reads and writes the datalogs the log viewer opens: the app's own CSV (as the recorder writes it:
 * "time_ms" then one "name [unit]" column per channel, an optional "TIME" line of channel
 * descriptions, then one row per sample) and ASAM MDF 3.x (.mdf / .dat). Every reader returns
 * parallel arrays: names, units, one sample array per channel, the time of each sample in ms, and
 * the descriptions. Missing or unreadable values are NaN.
 */
using System.Globalization;
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

public static class DatalogIo
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>True when the file starts with the MDF identification block.</summary>
    public static bool IsMdf(string path)
    {
        var head = new byte[8];
        using var fs = File.OpenRead(path);
        return fs.Read(head, 0, 8) == 8 && Encoding.ASCII.GetString(head) == "MDF     ";
    }

    /// <summary>The first column is the time: in ms when its name says so ("time_ms"), else in seconds.</summary>
    public static void ReadCsv(string path, out string[] names, out string[] units, out double[][] data, out double[] time, out string[] comments)
    {
        using var r = new StreamReader(path);
        var header = CsvUtil.Split(r.ReadLine() ?? throw new InvalidDataException("The file is empty."));
        int n = header.Count - 1;
        if (n < 1) throw new InvalidDataException("No channel columns in the header.");
        double timeScale = header[0].Contains("ms", StringComparison.OrdinalIgnoreCase) ? 1 : 1000;
        names = new string[n]; units = new string[n]; comments = new string[n];
        for (int j = 0; j < n; j++)
        {
            string h = header[j + 1].Trim();
            int b = h.LastIndexOf(" [", StringComparison.Ordinal);
            bool hasUnit = b > 0 && h.EndsWith(']');
            names[j] = hasUnit ? h[..b].Trim() : h;
            units[j] = hasUnit ? h[(b + 2)..^1] : "";
            comments[j] = "";
        }
        var cols = new List<double>[n];
        for (int j = 0; j < n; j++) cols[j] = new List<double>();
        var t = new List<double>();
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            var f = CsvUtil.Split(line);
            if (f[0] == "TIME")
            {
                for (int j = 0; j < n && j + 1 < f.Count; j++) comments[j] = f[j + 1];
                continue;
            }
            if (!double.TryParse(f[0], NumberStyles.Float, Inv, out double ts)) continue;
            t.Add(ts * timeScale);
            for (int j = 0; j < n; j++)
                cols[j].Add(j + 1 < f.Count && double.TryParse(f[j + 1], NumberStyles.Float, Inv, out double v) ? v : double.NaN);
        }
        time = t.ToArray();
        data = cols.Select(c => c.ToArray()).ToArray();
    }

    /// <summary>Writes the log in the recorder's CSV form, so ReadCsv reads it back.</summary>
    public static void WriteCsv(string path, string[] names, string[] units, string[] comments, double[][] data, double[] time)
    {
        using var w = new StreamWriter(path, false, new UTF8Encoding(false));
        var sb = new StringBuilder("time_ms");
        for (int j = 0; j < names.Length; j++)
            sb.Append(',').Append(CsvUtil.F(names[j] + (j < units.Length && units[j].Length > 0 ? " [" + units[j] + "]" : "")));
        w.WriteLine(sb);
        if (comments.Any(c => !string.IsNullOrEmpty(c)))
            w.WriteLine("TIME," + string.Join(",", names.Select((_, j) => CsvUtil.F(j < comments.Length ? comments[j] ?? "" : ""))));
        for (int i = 0; i < time.Length; i++)
        {
            sb.Clear().Append(time[i].ToString("R", Inv));
            foreach (var col in data)
            {
                sb.Append(',');
                if (col != null && i < col.Length && !double.IsNaN(col[i])) sb.Append(col[i].ToString("G", Inv));
            }
            w.WriteLine(sb);
        }
    }

    /// <summary>
    /// MDF 3.x: every numeric channel of every channel group. The group with the most records gives
    /// the time base; the other groups' channels are held at their last value at each of its times.
    /// Conversions: linear (type 0) and 1:1; other kinds keep the raw value.
    /// </summary>
    public static void ReadMdf(string path, out string[] names, out string[] units, out double[][] data, out double[] time, out string[] comments)
    {
        var f = File.ReadAllBytes(path);
        bool big = U16(f, 24) != 0;   // the default byte order of the values
        var groups = new List<(double[] t, List<(string name, string unit, string desc, double[] v)> ch)>();
        for (long dg = U32(f, 68); dg != 0; dg = U32(f, dg + 4))
        {
            long data0 = U32(f, dg + 16);
            int ids = U16(f, dg + 22);
            // Each group: record id, size, record count and its channel readers.
            var cgs = new List<(int id, int size, List<(string name, string unit, string desc, bool isTime, Func<byte[], long, double> read)> chans, List<double[]> rows)>();
            for (long cg = U32(f, dg + 8); cg != 0; cg = U32(f, cg + 4))
            {
                var chans = new List<(string, string, string, bool, Func<byte[], long, double>)>();
                for (long cn = U32(f, cg + 8); cn != 0; cn = U32(f, cn + 4))
                {
                    int type = U16(f, cn + 190), bits = U16(f, cn + 188);
                    if (type is 7 or 8 || bits == 0) continue;
                    int bitOff = U16(f, cn + 186) + 8 * (U16(f, cn + 2) > 226 ? U16(f, cn + 226) : 0);
                    string name = Str(f, cn + 26, 32);
                    long longName = U16(f, cn + 2) > 218 ? U32(f, cn + 218) : 0;
                    if (longName != 0) name = Str(f, longName + 4, U16(f, longName + 2) - 4);
                    long cc = U32(f, cn + 8);
                    double fac = 1, off = 0;
                    string unit = "";
                    if (cc != 0)
                    {
                        unit = Str(f, cc + 22, 20);
                        if (U16(f, cc + 42) == 0) { off = D(f, cc + 46); fac = D(f, cc + 54); }
                    }
                    bool be = type is 9 or 10 or 11 or 12 || (type <= 3 && big);
                    bool signed = type is 1 or 10 or 14, real = type is 2 or 3 or 11 or 12 or 15 or 16;
                    chans.Add((name, unit, Str(f, cn + 58, 128), U16(f, cn + 24) == 1,
                        (rec, at) => Raw(rec, at, bitOff, bits, be, signed, real) * fac + off));
                }
                cgs.Add((U16(f, cg + 16), U16(f, cg + 20), chans, new List<double[]>()));
                long count = U32(f, cg + 22);
                if (ids == 0)
                {
                    // Sorted group: one channel group, its records back to back.
                    var g = cgs[^1];
                    for (long i = 0; i < count; i++) g.rows.Add(g.chans.Select(c => c.read(f, data0 + i * g.size)).ToArray());
                    break;
                }
            }
            if (ids > 0)
            {
                // Unsorted: each record starts (and with 2 ids also ends) with its group's id byte.
                for (long at = data0; at < f.Length && cgs.Count > 0;)
                {
                    int k = cgs.FindIndex(c => c.id == f[at]);
                    if (k < 0) break;
                    var g = cgs[k];
                    g.rows.Add(g.chans.Select(c => c.read(f, at + 1)).ToArray());
                    at += 1 + g.size + (ids == 2 ? 1 : 0);
                }
            }
            foreach (var g in cgs.Where(c => c.rows.Count > 0))
            {
                int tc = g.chans.FindIndex(c => c.isTime);
                var t = g.rows.Select((r, i) => tc >= 0 ? r[tc] * 1000 : i).ToArray();
                groups.Add((t, g.chans.Select((c, j) => (c.name, c.unit, c.desc, g.rows.Select(r => r[j]).ToArray()))
                    .Where((_, j) => j != tc).ToList()));
            }
        }
        if (groups.Count == 0) throw new InvalidDataException("No channel groups with records in this MDF file.");
        var master = groups.OrderByDescending(g => g.t.Length).First();
        time = master.t;
        var all = groups.SelectMany(g => g.ch.Select(c => (c.name, c.unit, c.desc, v: ReferenceEquals(g.t, master.t) ? c.v : Hold(g.t, c.v, master.t)))).ToList();
        names = all.Select(c => c.name).ToArray();
        units = all.Select(c => c.unit).ToArray();
        comments = all.Select(c => c.desc).ToArray();
        data = all.Select(c => c.v).ToArray();
    }

    /// <summary>The value of (t, v) last seen at or before each time of <paramref name="at"/>; NaN before the first.</summary>
    private static double[] Hold(double[] t, double[] v, double[] at)
    {
        var r = new double[at.Length];
        for (int i = 0, k = -1; i < at.Length; i++)
        {
            while (k + 1 < t.Length && t[k + 1] <= at[i]) k++;
            r[i] = k < 0 ? double.NaN : v[k];
        }
        return r;
    }

    private static double Raw(byte[] f, long rec, int bitOff, int bits, bool be, bool signed, bool real)
    {
        long at = rec + bitOff / 8;
        int nb = (bitOff % 8 + bits + 7) / 8;
        if (at + nb > f.Length) return double.NaN;
        var b = f.AsSpan((int)at, nb).ToArray();
        if (be) Array.Reverse(b);
        if (real) return bits == 32 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
        ulong u = 0;
        for (int i = Math.Min(nb, 8) - 1; i >= 0; i--) u = (u << 8) | b[i];
        u >>= bitOff % 8;
        if (bits < 64) u &= (1UL << bits) - 1;
        if (signed && bits < 64 && (u >> (bits - 1) & 1) != 0) return (long)(u | ~((1UL << bits) - 1));
        return signed ? (long)u : u;
    }

    // Block fields are little-endian; the byte order in the identification block is that of the signal values.
    private static int U16(byte[] f, long at) => f[at] | f[at + 1] << 8;
    private static long U32(byte[] f, long at) => (uint)(U16(f, at) | U16(f, at + 2) << 16);
    private static double D(byte[] f, long at) => BitConverter.ToDouble(f, (int)at);
    private static string Str(byte[] f, long at, int len) =>
        Encoding.Latin1.GetString(f, (int)at, (int)Math.Max(0, Math.Min(len, f.Length - at))).Split('\0')[0].Trim();
}
