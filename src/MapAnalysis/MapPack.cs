/*
 * Map definitions (where a map sits in a bin and how its raw cells scale) and reading / writing a
 * map's cells in a bin image. ParseCsv reads a map-pack CSV exported from a map editor: a header
 * line naming the columns (any order, ';', tab or ',' separated), then one map per line.
 * Columns: Name, Address (hex, "0x" or "$" allowed), Columns, Rows; optional IdName, Comment, Unit,
 * Org, Signed, ColMajor, Factor, Offset, and per axis XName/YName, XAddress/YAddress, XOrg/YOrg,
 * XFactor/YFactor, XOffset/YOffset. With a Factor column the pack is "damos" (scaled), else
 * "compact" (address only: raw bytes, axes by index). Org names the cell layout: "byte" (the
 * default), "lohi" / "hilo" (16 bit, low or high byte first), "lohilohi" / "hilohilo" (32 bit),
 * "floatlohi" / "floathilo" (IEEE single). An axis without an address is Offset + index x Factor.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace J2534RamLogger;

public static class MapPack
{
    public sealed class Axis
    {
        public string Name = "";
        public int Addr = -1;
        public string Org = "byte";
        public bool Signed;
        public double Factor = 1, Offset;
    }

    public sealed class MapDef
    {
        public string Name = "", IdName = "", Comment = "", Unit = "";
        public int Cols = 1, Rows = 1, Addr = -1;
        public string Org = "byte";
        public bool Signed, ColMajor;
        public double Factor = 1, Offset;
        public Axis? X, Y;
        public bool HasAddr => Addr >= 0;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static List<MapDef> ParseCsv(string path, ref string fmt)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) throw new InvalidDataException("The file is empty.");
        char sep = lines[0].Contains(';') ? ';' : lines[0].Contains('\t') ? '\t' : ',';
        var head = Split(lines[0], sep).Select((h, i) => (h: h.ToLowerInvariant(), i)).ToDictionary(p => p.h, p => p.i);
        if (!head.ContainsKey("name") || !head.ContainsKey("address"))
            throw new InvalidDataException("Not a map-pack CSV: the first line must name the columns, with at least Name and Address.");
        fmt = head.ContainsKey("factor") ? "damos" : "compact";
        var list = new List<MapDef>();
        foreach (var line in lines.Skip(1))
        {
            var f = Split(line, sep);
            string S(string col) => head.TryGetValue(col, out int i) && i < f.Length ? f[i] : "";
            double N(string col, double dflt) => double.TryParse(S(col), NumberStyles.Float, Inv, out double v) ? v : dflt;
            Axis? A(string p) => S(p + "name").Length == 0 && S(p + "address").Length == 0 ? null : new Axis
            {
                Name = S(p + "name"), Addr = Hex(S(p + "address")), Org = Or(S(p + "org"), "byte"),
                Factor = N(p + "factor", 1), Offset = N(p + "offset", 0),
            };
            list.Add(new MapDef
            {
                Name = S("name"), IdName = S("idname"), Comment = S("comment"), Unit = S("unit"), Addr = Hex(S("address")),
                Cols = Math.Max(1, (int)N("columns", 1)), Rows = Math.Max(1, (int)N("rows", 1)), Org = Or(S("org"), "byte"),
                Signed = Flag(S("signed")), ColMajor = Flag(S("colmajor")), Factor = N("factor", 1), Offset = N("offset", 0),
                X = A("x"), Y = A("y"),
            });
        }
        return list;
    }

    private static string[] Split(string line, char sep) => line.Split(sep).Select(s => s.Trim().Trim('"').Trim()).ToArray();
    private static string Or(string s, string dflt) => s.Length > 0 ? s : dflt;
    private static bool Flag(string s) => s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>A hex address, or -1 when there is none.</summary>
    private static int Hex(string s)
    {
        s = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s.TrimStart('$');
        return int.TryParse(s, NumberStyles.HexNumber, Inv, out int v) ? v : -1;
    }

    /// <summary>The map's axes and physical cells; throws when it lies outside the bin.</summary>
    public static BoostFf.Grid ReadMap(MapDef m, byte[] bin)
    {
        int size = Size(m.Org);
        if (!m.HasAddr || (long)m.Addr + (long)m.Cols * m.Rows * size > bin.Length) throw new InvalidDataException("The map lies outside the bin.");
        var g = new BoostFf.Grid { X = ReadAxis(m.X, m.Cols, bin), Y = ReadAxis(m.Y, m.Rows, bin), V = new double[m.Rows, m.Cols] };
        for (int y = 0; y < m.Rows; y++)
            for (int x = 0; x < m.Cols; x++)
                g.V[y, x] = Cell(bin, m.Addr + Index(m, x, y) * size, m.Org, m.Signed) * m.Factor + m.Offset;
        return g;
    }

    /// <summary>Writes the grid's cells back as raw values (rounded, held to the cell type's range); the number of cells written, 0 when the map can't be placed.</summary>
    public static int WriteMap(MapDef m, byte[] bin, BoostFf.Grid corrected)
    {
        int size = Size(m.Org);
        if (!m.HasAddr || m.Cols * m.Rows == 0 || corrected.NX != m.Cols || corrected.NY != m.Rows
            || (long)m.Addr + (long)m.Cols * m.Rows * size > bin.Length || m.Factor == 0) return 0;
        for (int y = 0; y < m.Rows; y++)
            for (int x = 0; x < m.Cols; x++)
            {
                var at = bin.AsSpan(m.Addr + Index(m, x, y) * size, size);
                double raw = (corrected.V[y, x] - m.Offset) / m.Factor;
                bool be = Big(m.Org);
                if (m.Org.Contains("float", StringComparison.OrdinalIgnoreCase))
                {
                    if (be) BinaryPrimitives.WriteSingleBigEndian(at, (float)raw); else BinaryPrimitives.WriteSingleLittleEndian(at, (float)raw);
                    continue;
                }
                double max = Math.Pow(2, size * 8 - (m.Signed ? 1 : 0)) - 1, min = m.Signed ? -max - 1 : 0;
                long v = (long)Math.Clamp(Math.Round(raw), min, max);
                for (int i = 0; i < size; i++) at[be ? size - 1 - i : i] = (byte)(v >> (8 * i));
            }
        return m.Cols * m.Rows;
    }

    private static int Index(MapDef m, int x, int y) => m.ColMajor ? x * m.Rows + y : y * m.Cols + x;

    private static double[] ReadAxis(Axis? a, int n, byte[] bin)
    {
        if (a == null || a.Addr < 0) return Enumerable.Range(0, n).Select(i => (a?.Offset ?? 0) + i * (a?.Factor ?? 1)).ToArray();
        int size = Size(a.Org);
        if ((long)a.Addr + (long)n * size > bin.Length) throw new InvalidDataException("The axis of \"" + a.Name + "\" lies outside the bin.");
        return Enumerable.Range(0, n).Select(i => Cell(bin, a.Addr + i * size, a.Org, a.Signed) * a.Factor + a.Offset).ToArray();
    }

    private static int Size(string org)
    {
        string o = org.ToLowerInvariant();
        return o.Contains("float") || o.Contains("lohilohi") || o.Contains("hilohilo") ? 4 : o.Contains("lohi") || o.Contains("hilo") ? 2 : 1;
    }

    private static bool Big(string org) => org.StartsWith("hilo", StringComparison.OrdinalIgnoreCase) || org.Equals("floathilo", StringComparison.OrdinalIgnoreCase);

    private static double Cell(byte[] bin, int at, string org, bool signed)
    {
        var b = bin.AsSpan(at, Size(org));
        bool be = Big(org);
        if (org.Contains("float", StringComparison.OrdinalIgnoreCase))
            return be ? BinaryPrimitives.ReadSingleBigEndian(b) : BinaryPrimitives.ReadSingleLittleEndian(b);
        return b.Length switch
        {
            1 => signed ? (sbyte)b[0] : b[0],
            2 => signed ? (be ? BinaryPrimitives.ReadInt16BigEndian(b) : BinaryPrimitives.ReadInt16LittleEndian(b))
                        : (be ? BinaryPrimitives.ReadUInt16BigEndian(b) : BinaryPrimitives.ReadUInt16LittleEndian(b)),
            _ => signed ? (be ? BinaryPrimitives.ReadInt32BigEndian(b) : BinaryPrimitives.ReadInt32LittleEndian(b))
                        : (be ? BinaryPrimitives.ReadUInt32BigEndian(b) : BinaryPrimitives.ReadUInt32LittleEndian(b)),
        };
    }
}
