/*
 * Keeps integer preferences as strings in a single uiprefs.json dictionary. Every GetInt re-reads
 * the whole file, and every SetInt reads it, changes one key and rewrites it. Both run under one
 * static lock, so concurrent writes within the process do not drop each other's keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Remembers a few small integer UI values (such as panel widths) across restarts. No secrets. Every read is
/// defensive: a missing or corrupt file simply yields the supplied default.</summary>
public static class UiPrefs
{
    /// <summary>Parent-directory override for tests (leave null for production, which uses
    /// LocalApplicationData).</summary>
    internal static string DirectoryOverride;

    /// <summary>
    /// Computed on each use, so setting DirectoryOverride takes effect on the next read or write.
    /// </summary>
    private static string FilePath
        => Path.Combine(DirectoryOverride
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger"),
            "uiprefs.json");

    private static readonly object Gate = new object();

    private static Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                       ?? new Dictionary<string, string>();
        }
        catch { /* best effort */ }
        // A missing file, corrupt JSON and a JSON null all give an empty dictionary.
        return new Dictionary<string, string>();
    }

    public static int GetInt(string key, int def)
    {
        lock (Gate)
        {
            // Values are stored as invariant-culture strings; a missing, non-numeric or
            // out-of-range value returns def.
            if (Read().TryGetValue(key, out var s)
                && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                return v;
            return def;
        }
    }

    public static void SetInt(string key, int value)
    {
        lock (Gate)
        {
            try
            {
                var d = Read();
                // A corrupt file reads as empty, so SetInt replaces it with a file that holds only
                // this key.
                d[key] = value.ToString(CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(d));
            }
            catch { /* best effort */ }
        }
    }
}
