/*
 * Reads the maps (CHARACTERISTIC MAP / CURVE) of an ASAM MCD-2 MC (.a2l) file as map definitions
 * located in a bin. The .a2l gives ECU addresses; the bin is an image of part of that memory, so
 * the base (the address of the bin's first byte) is the one most addresses share when each is
 * rounded down to the bin's size (a power of two at least as big as the file). Each map's record
 * is laid out by its RECORD_LAYOUT (counts, axis points and values in position order, each aligned
 * to its size); counts stored in the record are read from the bin. Axes: STD_AXIS in the record,
 * COM_AXIS through its AXIS_PTS, FIX_AXIS as offset + index x step; others by index. An axis is
 * named after its input quantity (the logged channel). Conversions as A2LParser reads them.
 */
using System.Globalization;
using J2534RamLogger.Core;

namespace J2534RamLogger;

public static class A2lMaps
{
    private sealed record Block(string Kind, int Start, int End);

    /// <summary>The maps that lie inside the bin; <paramref name="outside"/> counts the ones that don't (or can't be read).</summary>
    public static List<MapPack.MapDef> Parse(string path, byte[] bin, out long a2lBase, out int outside)
    {
        var t = A2LParser.Tokens(path);
        var blocks = new List<Block>();
        var children = new Dictionary<int, List<int>>();
        var open = new Stack<int>();
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (t[i] == "/begin")
            {
                if (open.Count > 0)
                {
                    if (!children.TryGetValue(open.Peek(), out var l)) children[open.Peek()] = l = new();
                    l.Add(blocks.Count);
                }
                open.Push(blocks.Count);
                blocks.Add(new Block(t[i + 1], i + 2, t.Count));
                i++;
            }
            else if (t[i] == "/end" && open.Count > 0) { int k = open.Pop(); blocks[k] = blocks[k] with { End = i }; i++; }
        }
        // The words of a block itself, without those of the blocks inside it.
        List<string> Own(Block b)
        {
            var r = new List<string>();
            for (int i = b.Start, depth = 0; i < b.End; i++)
            {
                if (t[i] == "/begin") { depth++; i++; }
                else if (t[i] == "/end") { depth--; i++; }
                else if (depth == 0) r.Add(t[i]);
            }
            return r;
        }
        bool big = false;
        var compu = new Dictionary<string, (double f, double o, string unit)>();
        var layouts = new Dictionary<string, List<(string key, int pos, string type, string mode)>>();
        var axisPts = new Dictionary<string, List<string>>();
        var chars = new List<(List<string> own, List<List<string>> axes)>();
        for (int k = 0; k < blocks.Count; k++)
        {
            var b = blocks[k];
            var own = Own(b);
            switch (b.Kind)
            {
                case "MOD_COMMON": big = own.IndexOf("BYTE_ORDER") is int bo and >= 0 && bo + 1 < own.Count && own[bo + 1] == "MSB_FIRST"; break;
                case "COMPU_METHOD" when own.Count >= 5: compu[own[0]] = A2LParser.Conversion(own); break;
                case "AXIS_PTS" when own.Count >= 8: axisPts[own[0]] = own; break;
                case "RECORD_LAYOUT" when own.Count >= 1:
                    var entries = new List<(string, int, string, string)>();
                    for (int j = 1; j + 2 < own.Count; j++)
                        if (int.TryParse(own[j + 1], out int pos) && A2LParser.Types.ContainsKey(own[j + 2]))
                        { entries.Add((own[j], pos, own[j + 2], j + 3 < own.Count ? own[j + 3] : "")); j += 2; }
                    layouts[own[0]] = entries.OrderBy(e => e.Item2).ToList();
                    break;
                case "CHARACTERISTIC" when own.Count >= 7 && own[2] is "MAP" or "CURVE":
                    chars.Add((own, children.GetValueOrDefault(k, []).Where(c => blocks[c].Kind == "AXIS_DESCR").Select(c => Own(blocks[c])).ToList()));
                    break;
            }
        }
        // The base most addresses agree on.
        long p = 1;
        while (p < bin.Length) p <<= 1;
        var addrs = chars.Select(c => Addr(c.own[3])).Concat(axisPts.Values.Select(a => Addr(a[2]))).Where(a => a >= 0).ToList();
        long bas = a2lBase = addrs.Count == 0 ? 0 : addrs.GroupBy(a => a - a % p).OrderByDescending(g => g.Count()).First().Key;

        // Where each element of a record starts (as a bin offset) and how many axis points it holds.
        Dictionary<string, (long at, string type)> Place(string layout, long addr, ref int nx, ref int ny)
        {
            var r = new Dictionary<string, (long, string)>();
            long cur = addr - bas;
            foreach (var e in layouts.GetValueOrDefault(layout, []))
            {
                int size = A2LParser.Types[e.type].size;
                cur = (cur + size - 1) / size * size;
                r[e.key] = (cur, e.type);
                if (e.key == "NO_AXIS_PTS_X" && cur >= 0 && cur + size <= bin.Length) nx = (int)Int(bin, cur, size, big);
                if (e.key == "NO_AXIS_PTS_Y" && cur >= 0 && cur + size <= bin.Length) ny = (int)Int(bin, cur, size, big);
                cur += size * (e.key == "AXIS_PTS_X" ? nx : e.key == "AXIS_PTS_Y" ? ny : e.key == "FNC_VALUES" ? nx * ny : 1);
            }
            return r;
        }
        (double f, double o, string unit) Conv(string name) => compu.GetValueOrDefault(name, (1, 0, ""));

        var maps = new List<MapPack.MapDef>();
        outside = 0;
        foreach (var (own, axes) in chars)
        {
            var n = new int[2] { 1, 1 };
            var ax = new MapPack.Axis?[2];
            for (int k = 0; k < 2 && k < axes.Count; k++)
            {
                var a = axes[k];
                if (a.Count < 4) continue;
                var (f, o, _) = Conv(a[2]);
                int.TryParse(a[3], out n[k]);
                var axis = ax[k] = new MapPack.Axis { Name = a[1] == "NO_INPUT_QUANTITY" ? "" : a[1], Factor = f, Offset = o };
                int at;
                if (a[0] == "COM_AXIS" && (at = a.IndexOf("AXIS_PTS_REF")) >= 0 && at + 1 < a.Count && axisPts.TryGetValue(a[at + 1], out var ap))
                {
                    int.TryParse(ap[7], out int cnt);
                    int none = 1;
                    var placed = Place(ap[4], Addr(ap[2]), ref cnt, ref none);
                    n[k] = cnt;
                    (axis.Factor, axis.Offset, _) = Conv(ap[6]);
                    if (axis.Name.Length == 0) axis.Name = ap[0];
                    if (placed.TryGetValue("AXIS_PTS_X", out var px)) Locate(axis, px, big);
                }
                else if (a[0] == "FIX_AXIS" && ((at = a.IndexOf("FIX_AXIS_PAR")) >= 0 || (at = a.IndexOf("FIX_AXIS_PAR_DIST")) >= 0) && at + 3 < a.Count)
                {
                    axis.Offset = Num(a[at + 1]);
                    axis.Factor = a[at] == "FIX_AXIS_PAR" ? Math.Pow(2, Num(a[at + 2])) : Num(a[at + 2]);
                    n[k] = (int)Num(a[at + 3]);
                    axis.Factor *= f; axis.Offset = axis.Offset * f + o;
                }
            }
            if (own[2] == "CURVE") n[1] = 1;
            var cells = Place(own[4], Addr(own[3]), ref n[0], ref n[1]);
            for (int k = 0; k < 2; k++)
                if (ax[k] is { } axk && axes[k][0] == "STD_AXIS" && cells.TryGetValue(k == 0 ? "AXIS_PTS_X" : "AXIS_PTS_Y", out var pa))
                    Locate(axk, pa, big);
            var (cf, co, unit) = Conv(own[6]);
            var layout = layouts.GetValueOrDefault(own[4], []);
            if (!cells.TryGetValue("FNC_VALUES", out var fv) || fv.at < 0 || fv.at > int.MaxValue
                || fv.at + (long)n[0] * n[1] * A2LParser.Types[fv.type].size > bin.Length || n[0] < 1 || n[1] < 1)
            { outside++; continue; }
            var (org, signed) = Org(fv.type, big);
            maps.Add(new MapPack.MapDef
            {
                Name = own[0], IdName = own[0], Comment = A2LParser.Unquote(own[1]), Unit = unit,
                Cols = n[0], Rows = n[1], Addr = (int)fv.at, Org = org, Signed = signed, Factor = cf, Offset = co,
                ColMajor = layout.FirstOrDefault(e => e.key == "FNC_VALUES").mode == "COLUMN_DIR",
                X = ax[0], Y = own[2] == "MAP" ? ax[1] : null,
            });
        }
        return maps;
    }

    private static void Locate(MapPack.Axis axis, (long at, string type) place, bool big)
    {
        if (place.at < 0 || place.at > int.MaxValue) return;
        axis.Addr = (int)place.at;
        (axis.Org, axis.Signed) = Org(place.type, big);
    }

    private static (string org, bool signed) Org(string type, bool big) => type switch
    {
        "UBYTE" or "SBYTE" => ("byte", type[0] == 'S'),
        "UWORD" or "SWORD" => (big ? "hilo" : "lohi", type[0] == 'S'),
        "ULONG" or "SLONG" => (big ? "hilohilo" : "lohilohi", type[0] == 'S'),
        _ => (big ? "floathilo" : "floatlohi", true),
    };

    private static long Int(byte[] bin, long at, int size, bool big)
    {
        long v = 0;
        for (int i = 0; i < size; i++) v |= (long)bin[at + (big ? size - 1 - i : i)] << (8 * i);
        return v;
    }

    private static long Addr(string s) =>
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.TryParse(s[2..], NumberStyles.HexNumber, null, out long h) ? h : -1
        : long.TryParse(s, out long d) ? d : -1;

    private static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
}
