/*
 * Keeps a process-wide map from numeric fault code to its generic text, read lazily from a
 * gzip-compressed CSV opened through AppData.OpenData. Count and Lookup both call Ensure first, so
 * the file is read at most once, under a lock, and every later call reads the same dictionary.
 * Load returns an empty map when the stream is absent or reading fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace J2534RamLogger.Avalonia.Services
{
    /// <summary>
    /// The generic VAG-KWP DTC text table, shipped as vag_kwp_fault_texts.csv.gz
    /// (code,text per line after a header). Loaded once, on first use.
    /// </summary>
    public static class VagKwpFaultTexts
    {
        public const string FileName = "vag_kwp_fault_texts.csv.gz";

        /// <summary>
        /// Stays null until the first Ensure finishes; after that it is never reassigned, so
        /// readers use it without taking the lock.
        /// </summary>
        private static Dictionary<uint, string>? _map;
        private static readonly object _lock = new();

        /// <summary>Number of loaded texts.</summary>
        public static int Count { get { Ensure(); return _map!.Count; } }

        /// <summary>The generic description for a code, or null.</summary>
        public static string? Lookup(uint number)
        {
            Ensure();
            return _map!.TryGetValue(number, out var t) ? t : null;
        }

        private static void Ensure()
        {
            if (_map is not null) return;
            lock (_lock)
            {
                // Checked again inside the lock because another thread may have finished loading
                // while this one waited.
                if (_map is not null) return;
                _map = Load(AppData.OpenData(FileName));
            }
        }

        internal static Dictionary<uint, string> Load(Stream? st)
        {
            var m = new Dictionary<uint, string>();
            if (st is null) return m;                   // the shipped copy is missing
            try
            {
                using var src = st;
                using var gz = new GZipStream(src, CompressionMode.Decompress);
                using var r    = new StreamReader(gz, System.Text.Encoding.UTF8);
                r.ReadLine();                           // header
                string? ln;
                while ((ln = r.ReadLine()) is not null)
                {
                    var i = ln.IndexOf(',');
                    // Lines without a comma, with the comma first, or whose code part is not an
                    // unsigned number are skipped; "12,x" gives code 12, while ",x" and "A1,x" are
                    // dropped.
                    if (i <= 0 || !uint.TryParse(ln.AsSpan(0, i), out uint n)) continue;
                    var t = ln[(i + 1)..].Trim();
                    // A quoted text loses its outer quotes and has doubled quotes collapsed, so
                    // "say ""hi""" becomes say "hi".
                    if (t.Length >= 2 && t[0] == '"' && t[^1] == '"') t = t[1..^1].Replace("\"\"", "\"");
                    if (t.Length > 0 && !m.ContainsKey(n)) m[n] = t;
                }
            }
            catch { m.Clear(); }           // a truncated copy must not half-load
            return m;                                   // first text per code wins
        }
    }
}
