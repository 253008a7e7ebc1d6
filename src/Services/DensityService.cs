/*
 * Holds the current density mode and text scale and turns them into one ResourceDictionary merged
 * into the application's resources. Apply and ApplyTextScale change the in-memory value and
 * rebuild the merged dictionary immediately. Save and SaveTextScale change the same value and
 * write both settings to density.json without touching the UI. Load reads that file, restores the
 * scale directly and returns the mode; the mode reaches _mode only through Apply or Save.
 */
using System;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Two user controls:
///   1. a Compact/Comfortable density mode; and
///   2. a whole-UI text zoom, applied to the font-size keys and the default control font size.
///
/// Both are expressed as a resource dictionary swapped on Application.Resources.
/// </summary>
public static class DensityService
{
    /// <summary>Resource dictionaries, since they are plain mergeable data with no StaticResource
    /// constraint.</summary>
    private static readonly ResourceDictionary Comfortable = new()
    {
        ["AppRowMinHeight"] = 24.0,
        ["AppRowFontSize"] = 11.5,
        ["AppRowFontSizeSmall"] = 10.5,
        ["AppHeaderFontSize"] = 10.5,
        ["AppSparklineHeight"] = 22.0,
        ["AppCardPadding"] = new Thickness(16, 12),
        ["AppCardSpacing"] = 12.0,
        ["AppHeaderRowMargin"] = new Thickness(16, 12, 16, 4),
        ["AppGridSideMargin"] = new Thickness(16, 0, 16, 0),
        ["AppGridBottomMargin"] = new Thickness(0, 0, 0, 8),
        ["AppRowCheckSize"] = 14.0,
        ["AppSwatchHeight"] = 16.0,
        ["AppToolButtonPadding"] = new Thickness(8, 5, 8, 6),
        ["AppToolButtonFontSize"] = 14.0,
        ["AppInputMinHeight"] = 32.0,
        ["AppInputPadding"] = new Thickness(10, 6, 6, 5),
    };

    /// <summary>
    /// Carries the same keys as Comfortable, and Rebuild copies whichever set is active key for
    /// key, so a key missing from one set is simply absent in that mode.
    /// </summary>
    private static readonly ResourceDictionary Compact = new()
    {
        ["AppRowMinHeight"] = 13.0,
        ["AppRowFontSize"] = 9.0,
        ["AppRowFontSizeSmall"] = 8.0,
        ["AppHeaderFontSize"] = 8.0,
        ["AppSparklineHeight"] = 10.0,
        ["AppCardPadding"] = new Thickness(6, 4),
        ["AppCardSpacing"] = 4.0,
        ["AppHeaderRowMargin"] = new Thickness(8, 3, 8, 1),
        ["AppGridSideMargin"] = new Thickness(8, 0, 8, 0),
        ["AppGridBottomMargin"] = new Thickness(0, 0, 0, 3),
        ["AppRowCheckSize"] = 11.0,
        ["AppSwatchHeight"] = 10.0,
        ["AppToolButtonPadding"] = new Thickness(6, 1, 6, 2),
        ["AppToolButtonFontSize"] = 11.0,
        ["AppInputMinHeight"] = 20.0,
        ["AppInputPadding"] = new Thickness(6, 1, 4, 1),
    };

    private static DensityMode _mode = DensityMode.Comfortable;
    private static double _textScale = 1.0;

    public static double TextScale => _textScale;
    /// <summary>
    /// Only these keys are multiplied by the text scale; heights, spacings, margins and paddings
    /// keep the mode's values.
    /// </summary>
    private static readonly string[] FontKeys =
    {
        "AppRowFontSize", "AppRowFontSizeSmall", "AppHeaderFontSize", "AppToolButtonFontSize",
    };

    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalsatixLogger", "density.json");

    /// <summary>Persisted rather than held in memory, so the user only has to be told once
    /// that the text is too small.</summary>
    public static DensityMode Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SettingsPath));
                if (s is not null)
                {
                    // A missing TextScale deserializes to Saved's default of 1.0, while a value
                    // outside 0.5 to 3.0 is ignored and _textScale keeps its current value.
                    if (s.TextScale is >= 0.5 and <= 3.0)
                        _textScale = s.TextScale;
                    // An unrecognised mode string falls through to Comfortable, as does a missing
                    // file or malformed JSON via the empty catch.
                    if (Enum.TryParse(s.Mode, out DensityMode mode))
                        return mode;
                }
            }
        }
        catch
        {
        }

        return DensityMode.Comfortable;
    }

    public static void Apply(DensityMode mode)
    {
        _mode = mode;
        Rebuild();
    }

    public static void ApplyTextScale(double scale)
    {
        _textScale = scale;
        Rebuild();
    }

    private static ResourceDictionary? _current;
    private const double FluentControlFontSize = 14.0;

    // Builds a fresh dictionary and swaps it in place of the previous one.
    private static void Rebuild()
    {
        var app = Application.Current;
        // Without a running application nothing is merged, but _mode and _textScale stay set, so
        // the next Rebuild picks them up.
        if (app is null) return;
        var source = _mode == DensityMode.Compact ? Compact : Comfortable;
        // Example: at scale 1.25 in Comfortable, AppRowFontSize 11.5 becomes 14.375 and rounds to
        // 14.4, while AppRowMinHeight 24.0 is not a font key and stays 24.0.
        var scaled = new ResourceDictionary();
        foreach (var kv in source)
            scaled[kv.Key] = kv.Value is double d && Array.IndexOf(FontKeys, kv.Key as string) >= 0
                ? Math.Round(d * _textScale, 1)
                : kv.Value;
        // Scale the default text size too: every control that does not set a font size
        // inherits 14.
        if (_textScale != 1.0)
            scaled["ControlContentThemeFontSize"] = Math.Round(FluentControlFontSize * _textScale, 1);
        // Removing the previously merged dictionary before adding the new one keeps exactly one
        // density dictionary merged; without it, every change would stack another copy.
        if (_current != null)
            app.Resources.MergedDictionaries.Remove(_current);
        _current = scaled;
        app.Resources.MergedDictionaries.Add(_current);
    }

    public static void Save(DensityMode mode)
    {
        _mode = mode;
        Write();
    }

    public static void SaveTextScale(double scale)
    {
        _textScale = scale;
        Write();
    }

    // Both writers go through one file: the text size saved without the density would
    // silently reset the density on the next launch.
    private static void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writes both fields from memory every time, so saving the scale also keeps the mode
            // last passed to Apply or Save.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Saved { Mode = _mode.ToString(), TextScale = _textScale }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The shape of density.json, with the mode stored by name so Enum.TryParse can read it back.
    /// </summary>
    private sealed class Saved
    {
        public string Mode { get; set; } = nameof(DensityMode.Comfortable);
        public double TextScale { get; set; } = 1.0;
    }
}
