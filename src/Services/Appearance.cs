/*
 * The appearance choices the settings screen offers, and the accent colour service. The accent is
 * remembered in the app settings and applied by overriding the accent colour keys in the
 * application's resources; the default Blue removes the overrides, so the theme's own accent shows.
 */
using Avalonia;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Services;

public enum ThemeMode { Light, Dark, System }

public enum DensityMode { Comfortable, Compact }

public enum AccentScheme { Blue, Teal, Green, Amber, Red, Purple }

public static class AccentService
{
    private const string Key = "Accent";
    private static readonly string[] Keys =
        ["SystemAccentColor", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorLight1", "SystemAccentColorLight2"];

    public static Color PreviewColor(AccentScheme s) => s switch
    {
        AccentScheme.Teal => Color.Parse("#FF2BB3A6"),
        AccentScheme.Green => Color.Parse("#FF3EAF5C"),
        AccentScheme.Amber => Color.Parse("#FFE0A93E"),
        AccentScheme.Red => Color.Parse("#FFE05A5A"),
        AccentScheme.Purple => Color.Parse("#FF9B6BDF"),
        _ => Color.Parse("#FF3E9FE0"),
    };

    public static AccentScheme Load()
        => Enum.TryParse<AccentScheme>(AppSettings.GetString(Key, ""), out var s) ? s : AccentScheme.Blue;

    public static void Save(AccentScheme s) => AppSettings.SetString(Key, s.ToString());

    public static void Apply(AccentScheme s)
    {
        if (Application.Current is not { } app) return;
        if (s == AccentScheme.Blue)
        {
            foreach (var k in Keys) app.Resources.Remove(k);
            return;
        }
        var c = PreviewColor(s);
        // Darker and lighter steps of the same hue, for the Fluent theme's accent ramp.
        double[] steps = [0, -0.2, -0.4, 0.2, 0.4];
        for (int i = 0; i < Keys.Length; i++) app.Resources[Keys[i]] = Shade(c, steps[i]);
    }

    private static Color Shade(Color c, double f)
    {
        byte Step(byte v) => (byte)Math.Clamp(f < 0 ? v * (1 + f) : v + (255 - v) * f, 0, 255);
        return Color.FromArgb(c.A, Step(c.R), Step(c.G), Step(c.B));
    }
}

/// <summary>Where recordings go unless the user picks another folder.</summary>
public static class LogPathService
{
    private const string Key = "LogFolder";

    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "GalsatixLogger", "Logs");

    public static string Load()
    {
        var s = AppSettings.GetString(Key, "");
        return s.Length > 0 ? s : DefaultDirectory();
    }

    public static void Save(string folder) => AppSettings.SetString(Key, folder ?? "");
}
