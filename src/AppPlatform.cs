/*
 * The platform (vehicle make) that the session works on. The choice made in the platform picker
 * is held in Current and remembered in the settings for the next start.
 */
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger;

public enum Make { Vag, Audi, Bmw, Mini, Porsche, Toyota }

public static class AppPlatform
{
    private const string LastKey = "LastPlatform";

    public static Make Current { get; set; } = Make.Vag;
    /// <summary>True once the user has picked a platform this session.</summary>
    public static bool Chosen { get; set; }

    public static bool IsVag => Current is Make.Vag or Make.Audi;
    public static bool IsBmw => Current is Make.Bmw or Make.Mini;
    public static bool IsPorsche => Current == Make.Porsche;
    public static bool IsToyota => Current == Make.Toyota;

    /// <summary>The licence brand that covers the current platform ("vag", "bmw", ...).</summary>
    public static string BrandString => IsBmw ? "bmw" : IsPorsche ? "porsche" : IsToyota ? "toyota" : "vag";

    public static string Label => LabelOf(Current);

    public static string LabelOf(Make m) => m switch
    {
        Make.Audi => "Audi",
        Make.Bmw => "BMW",
        Make.Mini => "MINI",
        Make.Porsche => "Porsche",
        Make.Toyota => "Toyota",
        _ => "VAG",
    };

    public static Make? LoadLast()
        => Enum.TryParse<Make>(AppSettings.GetString(LastKey, ""), out var m) ? m : null;

    public static void Save(Make m) => AppSettings.SetString(LastKey, m.ToString());
}
