/*
 * Reads the RAM channels of an ASAM MCD-2 MC (.a2l) file: every MEASUREMENT with an ECU_ADDRESS
 * becomes a channel, typed by its data type and converted by its COMPU_METHOD (IDENTICAL, LINEAR
 * or a linear RAT_FUNC); other conversions keep the raw value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using J2534RamLogger.Avalonia;

namespace J2534RamLogger.Core;

public static partial class A2LParser
{
    [GeneratedRegex(@"/\*.*?\*/|//[^\n]*|""(?:[^""\\]|\\.)*""|\S+", RegexOptions.Singleline)]
    private static partial Regex TokenRx();

    internal static readonly Dictionary<string, (string type, int size)> Types = new()
    {
        ["UBYTE"] = ("u8", 1), ["SBYTE"] = ("s8", 1), ["UWORD"] = ("u16", 2), ["SWORD"] = ("s16", 2),
        ["ULONG"] = ("u32", 4), ["SLONG"] = ("s32", 4), ["FLOAT32_IEEE"] = ("f32", 4),
    };

    public static List<Variable> Parse(string path)
    {
        var tokens = Tokens(path);
        var compu = new Dictionary<string, (double factor, double offset, string unit)>();
        var meas = new List<(string name, string comment, string type, string conv, uint addr)>();
        for (int i = 0; i + 1 < tokens.Count; i++)
        {
            if (tokens[i] != "/begin") continue;
            int end = tokens.IndexOf("/end", i + 1);
            if (end < 0) break;
            var b = tokens.GetRange(i + 2, end - i - 2);
            if (tokens[i + 1] == "COMPU_METHOD" && b.Count >= 5)
                compu[b[0]] = Conversion(b);
            else if (tokens[i + 1] == "MEASUREMENT" && b.Count >= 3 && b.IndexOf("ECU_ADDRESS") is var a and >= 0 && a + 1 < b.Count)
                meas.Add((b[0], Unquote(b[1]), b[2], b.Count > 3 ? b[3] : "", Convert.ToUInt32(b[a + 1].Replace("0x", "").Replace("0X", ""), 16)));
        }
        return meas.Where(m => Types.ContainsKey(m.type)).Select(m =>
        {
            var c = compu.GetValueOrDefault(m.conv, (1, 0, ""));
            return new Variable
            {
                Name = m.name, IdName = m.name, Comment = m.comment, Source = VarSource.Ram, Address = m.addr,
                TypeName = Types[m.type].type, Size = Types[m.type].size, Factor = c.factor, Offset = c.offset, Unit = c.unit,
            };
        }).ToList();
    }

    /// <summary>The file's words and quoted strings, comments left out.</summary>
    internal static List<string> Tokens(string path) => TokenRx().Matches(File.ReadAllText(path)).Select(m => m.Value)
        .Where(t => !t.StartsWith("/*") && !t.StartsWith("//")).ToList();

    internal static string Unquote(string s) => s.Length >= 2 && s[0] == '"' ? s[1..^1] : s;

    private static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>name "desc" kind "format" "unit" ... → value = factor * raw + offset.</summary>
    internal static (double, double, string) Conversion(List<string> b)
    {
        string unit = Unquote(b[4]);
        int k = b.IndexOf(b[2] == "LINEAR" ? "COEFFS_LINEAR" : "COEFFS");
        if (b[2] == "LINEAR" && k >= 0 && k + 2 < b.Count) return (D(b[k + 1]), D(b[k + 2]), unit);
        // RAT_FUNC: raw = (a p² + b p + c) / (d p² + e p + f); linear when a = d = e = 0, so p = (f raw - c) / b.
        if (b[2] == "RAT_FUNC" && k >= 0 && k + 6 < b.Count)
        {
            var c = b.GetRange(k + 1, 6).Select(D).ToArray();
            if (c[0] == 0 && c[3] == 0 && c[4] == 0 && c[1] != 0) return (c[5] / c[1], -c[2] / c[1], unit);
        }
        return (1, 0, unit);
    }
}
