/*
 * Copies a pack test's fields into fixed display strings when a row is built, so the list binds to
 * plain text. MetaText joins the service, identifier, session and source tag with dot separators.
 * FriendlyKind maps known kind codes to labels. Unknown kinds pass through with their original
 * casing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// One line in the actuator / adaptation groups — wraps a pack
/// <see cref="ActuatorTest"/> with precomputed, display-ready text.
/// </summary>
public sealed class ActuatorRow
{
    public ActuatorTest Test { get; }
    public string Name { get; }
    public string KindLabel { get; }
    public string MetaText { get; }
    public bool NeedsSecurity { get; }
    public bool IsRecovered { get; }
    public bool IsAdaptationRow { get; }

    public ActuatorRow(ActuatorTest t, bool isAdaptation)
    {
        Test = t;
        Name = string.IsNullOrEmpty(t.Name) ? "(unnamed)" : t.Name;
        KindLabel = FriendlyKind(t.Kind);
        NeedsSecurity = t.Security;
        IsRecovered = t.IsRecovered;
        IsAdaptationRow = isAdaptation;

        // A ControlType of zero or more is appended, e.g. a ControlType of 3 gives the Sid
        // followed by "  ctrl 3".
        string sid = t.Sid + (t.ControlType >= 0 ? "  ctrl " + t.ControlType : "");
        // A negative Identifier means none, and 258 shows as "0x0102 (258)".
        string idText = t.Identifier >= 0 ? $"0x{t.Identifier:X4} ({t.Identifier})" : "(none)";
        string session = string.IsNullOrEmpty(t.Session) ? "Extended" : t.Session;
        // Recovered wins over Source, and a test with neither gets no tag or trailing separator.
        string tag = t.IsRecovered ? "recovered" : (string.IsNullOrEmpty(t.Source) ? "" : "factory");
        MetaText = $"{sid}   ·   id {idText}   ·   {session}" +
                   (tag.Length > 0 ? "   ·   " + tag : "");
    }

    /// <summary>Presentation label for a pack <c>kind</c>.</summary>
    private static string FriendlyKind(string kind)
        => (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "routine-start"   => "Routine · Start",
            "routine-stop"    => "Routine · Stop",
            "routine-results" => "Routine · Results",
            "io-control"      => "IO Control",
            "coding"          => "Coding",
            "adaptation"      => "Adaptation",
            "actuator/test"   => "Actuator / Test",
            ""                => "(unspecified)",
            _                 => kind,
        };
}
