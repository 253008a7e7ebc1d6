/*
 * The one CSV dialect of the app's files: comma-separated, a field with a comma, quote or line
 * break is quoted and its quotes doubled.
 */
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

public static class CsvUtil
{
    /// <summary>One field as written.</summary>
    public static string F(string s) =>
        s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>The fields of one line.</summary>
    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var f = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') f.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { f.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(f.ToString()); f.Clear(); }
            else f.Append(c);
        }
        fields.Add(f.ToString());
        return fields;
    }
}
