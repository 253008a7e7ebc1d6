/*
 * Which parts of the app the licence opens. Everything is shut until Configure is called with the
 * features and brands of an allowed licence result; a dev-tier licence opens every feature and
 * brand. A licence whose features carry "EthernetOnly" keeps the session on the ethernet routes.
 */
namespace J2534RamLogger.Avalonia.Services;

public enum Feature { ActuatorTests, AdvancedLogging, BasicLogging, BmwEdcFlash, CustomerVehicleFlash, Dyno, FaultCodes, Flash, Security, Toolbox }

public static class FeatureGate
{
    private static readonly char[] Separators = [',', ';', ' ', '|'];
    private static HashSet<Feature> _features = [];
    private static HashSet<string> _brands = new(StringComparer.OrdinalIgnoreCase);
    private static bool _all;

    public static bool RestrictToEthernetOnly { get; private set; }

    public static void Configure(string? features, string? brands, bool dev)
    {
        var tokens = (features ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        _features = tokens.Select(t => Enum.TryParse<Feature>(t, true, out var f) ? (Feature?)f : null)
            .Where(f => f.HasValue).Select(f => f!.Value).ToHashSet();
        RestrictToEthernetOnly = tokens.Contains("EthernetOnly", StringComparer.OrdinalIgnoreCase);
        _brands = new HashSet<string>((brands ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries),
            StringComparer.OrdinalIgnoreCase);
        _all = dev;
    }

    public static bool Has(Feature f) => _all || _features.Contains(f);

    public static bool HasBrand(string brand) => _all || _brands.Contains(brand);
}
