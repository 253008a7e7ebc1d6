/*
 * Keeps small named string settings in settings.json under local application data, beside the
 * theme and density files. Every SetString writes the whole file at once; a missing or unreadable
 * file reads as empty, so each GetString falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Persisted key/value settings shared by the pages.</summary>
public static class AppSettings
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "settings.json");

    private static readonly object Lk = new();

    private static Dictionary<string, string> Read()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch { }
        return new();
    }

    public static string GetString(string key, string fallback)
    {
        lock (Lk) return Read().TryGetValue(key, out var v) ? v : fallback;
    }

    public static void SetString(string key, string value)
    {
        lock (Lk)
        {
            var all = Read();
            all[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(all));
            }
            catch { }
        }
    }
}
