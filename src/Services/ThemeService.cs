/*
 * Stores the chosen theme mode as JSON in theme.json under local application data, reads it back
 * at startup, and maps it onto Avalonia's requested theme variant. Load and Save swallow every
 * error, so a missing or unreadable file means Dark and a failed save is silent.
 */
using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Styling;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Light / Dark / System theme, remembered across launches, applied at startup and on change.</summary>
public static class ThemeService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "theme.json");

    /// <summary>
    /// Dark is the default both for a file without a Mode and for JSON that omits it.
    /// </summary>
    private sealed class Saved { public string Mode { get; set; } = "Dark"; }

    public static ThemeMode Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsPath));
                // This Enum.TryParse overload is case-sensitive, so a stored value such as "light"
                // falls through to Dark.
                if (s != null && Enum.TryParse<ThemeMode>(s.Mode, out var m)) return m;
            }
        }
        catch { }
        return ThemeMode.Dark;
    }

    public static void Apply(ThemeMode mode)
    {
        // Does nothing before an Application exists.
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark  => ThemeVariant.Dark,
            _               => ThemeVariant.Default,   // follow the OS
        };
    }

    public static void Save(ThemeMode mode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Saved { Mode = mode.ToString() }));
        }
        catch { }
    }
}
