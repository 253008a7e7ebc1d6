/*
 * The text a copy from an activity-log box gives: each row's text, cut at the ends of a character
 * range, in time order (oldest first) whatever order the box shows.
 */
namespace J2534RamLogger.Avalonia.Services;

public static class LogCopyText
{
    public static string TextOf(object item) => item is LogEntry e ? e.Text : item?.ToString() ?? "";

    /// <summary>Rows (index in the box, text) joined in time order.</summary>
    public static string Join(List<(int, string)> rows, bool newestFirst) =>
        string.Join(Environment.NewLine, (newestFirst ? rows.OrderByDescending(r => r.Item1) : rows.OrderBy(r => r.Item1)).Select(r => r.Item2));

    /// <summary>Rows i1..i2, the first from character c1, the last up to character c2.</summary>
    public static string JoinRange(List<string> parts, int i1, int c1, int i2, int c2, bool newestFirst)
    {
        static int Clamp(int c, string s) => Math.Clamp(c, 0, s.Length);
        if (i1 == i2)
        {
            var s = parts[i1];
            int a = Clamp(Math.Min(c1, c2), s), b = Clamp(Math.Max(c1, c2), s);
            return s[a..b];
        }
        var rows = new List<(int, string)>();
        for (int i = i1; i <= i2; i++)
        {
            var s = parts[i];
            if (i == i2) s = s[..Clamp(c2, s)];
            if (i == i1) s = s[Clamp(c1, s)..];
            rows.Add((i, s));
        }
        return Join(rows, newestFirst);
    }
}
