/*
 * Turns an identification string into a dashed part number and chooses which section, among names
 * starting with vag_kwp::, applies to it. Resolve tries the section named exactly after the part,
 * then a section named by an optional redirect function, and otherwise returns null with a reason
 * listing the other revisions of the same base part. VagRedirectMap can serve as that redirect: it
 * is built once from CSV lines, optionally gzip-compressed, and its Lookup answers from exact keys
 * or from '?' wildcard patterns, preferring the most specific one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace J2534RamLogger.Avalonia.Services
{
    /// <summary>
    /// Finds the VAG part number inside an ECU's identification block (1A 9B) and
    /// picks the matching "vag_kwp::" label section for it.
    /// </summary>
    public static class VagKwpSectionResolver
    {
        /// <summary>
        /// A VAG-shaped part number (8P0907560H / 8P0 907 560 H / 8P0907560).
        /// </summary>
        static readonly Regex PartRx = new(
            @"(?<![A-Z0-9])([0-9][A-Z0-9]{2})\s?(\d{3})\s?(\d{3})\s?([A-Z]{0,3})(?![A-Z0-9])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The dashed part number (with its revision letters, if any) out of an ident
        /// string, or null when there is no VAG-shaped part number in it.
        /// </summary>
        public static string? PartFromIdent(string? ident)
        {
            if (string.IsNullOrWhiteSpace(ident)) return null;
            // The ident is upper-cased first, so lower-case input matches too, and the lookarounds
            // stop a match inside a longer run of letters or digits; "8p0 907 560 h" yields
            // 8P0-907-560-H, and "8P0907560" yields 8P0-907-560.
            var m = PartRx.Match(ident.ToUpperInvariant());
            if (!m.Success) return null;
            string head = $"{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}";
            return m.Groups[4].Value.Length > 0 ? head + "-" + m.Groups[4].Value : head;
        }

        /// <summary>
        /// The section to load for this ident: the exact vag_kwp section, else nothing,
        /// with the reason and the other revisions of the same base part.
        /// </summary>
        public static string? Resolve(string? ident, IEnumerable<string> sections,
                                      out string why, out List<string> sameBase)
            => Resolve(ident, sections, null, out why, out sameBase, out _);

        /// <summary>
        /// The resolver with a redirect relation tried between the exact match and the
        /// refusal. "via" describes the redirect when one decided the section.
        /// </summary>
        public static string? Resolve(string? ident, IEnumerable<string> sections, Func<string, string?>? redirect,
                                      out string why, out List<string> sameBase, out string via)
        {
            via = "";
            sameBase = new List<string>();
            var part = PartFromIdent(ident);
            if (part is null)
            {
                why = "The ECU's identification (1A 9B) has no VAG part number in it.";
                return null;
            }
            // Only prefixed section names are kept, compared case-insensitively, and the list is
            // materialized because it is searched up to three times below.
            var all = sections.Where(s => s.StartsWith("vag_kwp::", StringComparison.OrdinalIgnoreCase)).ToList();

            string exact = "vag_kwp::" + part;
            var hit = all.FirstOrDefault(s => string.Equals(s, exact, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) { why = ""; return hit; }

            // Whatever the redirect returns is compared against whole section names, so it only
            // decides the section when it names one, prefix included.
            var red = redirect?.Invoke(part);
            if (!string.IsNullOrEmpty(red))
            {
                var hit2 = all.FirstOrDefault(s => string.Equals(s, red, StringComparison.OrdinalIgnoreCase));
                if (hit2 is not null)
                {
                    why = "";
                    // hit2[9..] drops the nine-character vag_kwp:: prefix so the message names
                    // only the part.
                    via = $"VCDS redirects {part} to {hit2[9..]}";
                    return hit2;
                }
            }

            // the refusal says exactly WHY the label set does not apply: which
            // revisions the catalog has (if any)
            string baseKey = "vag_kwp::" + part[..Math.Min(part.Length, 11)];
            sameBase = all.Where(s => s.StartsWith(baseKey, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s).ToList();
            // The reason lists at most six of the sorted revisions and adds an ellipsis when there
            // are more.
            why = sameBase.Count > 0
                ? $"VCDS has no label set or redirect for revision {part}; the catalog has {sameBase.Count} other revision(s) of {baseKey[9..]} " +
                  $"({string.Join(", ", sameBase.Select(s => s[9..]).Take(6))}{(sameBase.Count > 6 ? ", …" : "")}). " +
                  $"Block layouts differ between revisions, so none is loaded."
                : $"VCDS has no label set for {part} (no file of that name, no redirect) or any revision of {baseKey[9..]}.";
            return null;
        }
    }

    /// <summary>
    /// A redirect relation from a part number to the catalog base it reads under:
    /// exact part numbers, plus wildcard patterns ('?' per character) chosen by
    /// specificity.
    /// </summary>
    public sealed class VagRedirectMap
    {
        /// <summary>
        /// Keys are part numbers reduced by Norm to upper-case letters and digits, so 8P0-907-560-H
        /// and 8P0907560H share one key; the first line for a key wins.
        /// </summary>
        readonly Dictionary<string, string> _exact = new(StringComparer.Ordinal);
        /// <summary>
        /// Each pattern keeps its dash-separated segments, the base it points to, and its
        /// specificity, which is the count of characters that are neither '?' nor '-'.
        /// </summary>
        readonly List<(string[] Pat, string Base, int Spec)> _patterns = new();

        public int Count => _exact.Count + _patterns.Count;
        public int PatternCount => _patterns.Count;

        static string Norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>Load from comma-separated lines (header first): part, base, last column.</summary>
        public static VagRedirectMap FromLines(IEnumerable<string> lines)
        {
            var me = new VagRedirectMap();
            bool first = true;
            foreach (var ln in lines)
            {
                if (first) { first = false; continue; }
                // c2 is the last comma and c1 the one before it, so the part field is everything
                // before the second-to-last comma and the base lies between the two; lines with
                // fewer than two commas or an empty part field are skipped.
                int c2 = ln.LastIndexOf(','), c1 = c2 > 0 ? ln.LastIndexOf(',', c2 - 1) : -1;
                if (c1 <= 0) continue;
                // Anything from the first semicolon in the part field onward is ignored.
                string pn = ln[..c1]; int semi = pn.IndexOf(';'); if (semi >= 0) pn = pn[..semi];
                pn = pn.Trim().ToUpperInvariant();
                string bse = ln[(c1 + 1)..c2].Trim();
                if (pn.Length == 0 || bse.Length == 0) continue;
                if (pn.Contains('?'))
                {
                    var pat = pn.Split('-');
                    // Patterns with fewer than three or more than four segments are dropped,
                    // matching the segment counts Lookup accepts.
                    if (pat.Length is >= 3 and <= 4)
                        me._patterns.Add((pat, bse, pn.Count(ch => ch != '?' && ch != '-')));
                }
                else { var k = Norm(pn); if (k.Length > 0 && !me._exact.ContainsKey(k)) me._exact[k] = bse; }
            }
            return me;
        }

        /// <summary>
        /// The first decompressed line is treated as the header by FromLines, and disposing the
        /// GZipStream also disposes s.
        /// </summary>
        public static VagRedirectMap FromGzip(Stream s)
        {
            using var gz = new GZipStream(s, CompressionMode.Decompress);
            using var r = new StreamReader(gz, Encoding.UTF8);
            var lines = new List<string>();
            string? ln;
            while ((ln = r.ReadLine()) is not null) lines.Add(ln);
            return FromLines(lines);
        }

        /// <summary>
        /// Segments match only at equal length, with '?' standing for any one character, so ?P0
        /// matches 8P0 but not 8P00.
        /// </summary>
        static bool SegMatch(string pat, string s)
        {
            if (pat.Length != s.Length) return false;
            for (int i = 0; i < pat.Length; i++) if (pat[i] != '?' && pat[i] != s[i]) return false;
            return true;
        }

        /// <summary>
        /// Resolve a dashed part number to the catalog base it loads, or null.
        /// Exact key first, then the wildcard entries; specificity (real characters
        /// in the pattern) breaks ties.
        /// </summary>
        public string? Lookup(string dashedPart)
        {
            if (string.IsNullOrEmpty(dashedPart)) return null;
            string p = dashedPart.ToUpperInvariant();
            // An exact entry always beats any pattern, whatever the pattern's specificity.
            if (_exact.TryGetValue(Norm(p), out string? e)) return e;
            var segs = p.Split('-');
            // Only parts with or without revision letters, i.e. three or four segments, can match
            // a pattern.
            if (segs.Length is < 3 or > 4) return null;
            string? best = null; int bestSpec = -1;
            foreach (var (pat, bse, spec) in _patterns)
            {
                if (!SegMatch(pat[0], segs[0]) || !SegMatch(pat[1], segs[1]) || !SegMatch(pat[2], segs[2])) continue;
                string last = pat.Length == 4 ? pat[3] : "", sLast = segs.Length == 4 ? segs[3] : "";
                // A pattern without a fourth segment fits only parts without revision letters; a
                // fourth segment of three or more '?' accepts any revision, including none;
                // otherwise the revision must match character for character.
                bool lastOk = last.Length == 0
                    ? sLast.Length == 0
                    : (last.All(ch => ch == '?') && last.Length >= 3) || SegMatch(last, sLast);
                // Strictly greater keeps the earliest of equally specific patterns; for
                // 8P0-907-560-H, 8P0-907-???-??? (6 real characters) beats ???-???-560-??? (3).
                if (lastOk && spec > bestSpec) { best = bse; bestSpec = spec; }
            }
            return best;
        }
    }
}
