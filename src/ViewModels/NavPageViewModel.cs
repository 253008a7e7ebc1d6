/*
 * Wraps one navigation page with its title, glyph, page view model and whether it opens its own
 * window, plus availability state that other code sets. Changes to IsAvailable and
 * UnavailableReason also raise NavOpacity and UnavailableTip, so bound views refresh together. For
 * the bottom tab bar, the title is the key into two static tables: a shorter label and a line
 * icon. When a title has no entry, the full title is used as the label and there is no icon.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using J2534RamLogger.Avalonia.Views;
using System.Collections.Generic;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class NavPageViewModel : ObservableObject
{
    /// <summary>
    /// Raises NavOpacity and UnavailableTip as well, since both are computed from this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavOpacity), nameof(UnavailableTip))]
    private bool _isAvailable = true;

    /// <summary>
    /// Only raises UnavailableTip; the reason text is shown only while the page is unavailable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnavailableTip))]
    private string _unavailableReason = "";

    /// <summary>
    /// Keys must match the constructor's title exactly. For example, "Basic Logging" gives "Basic",
    /// while "Toolbox" has no entry, so TabLabel returns "Toolbox".
    /// </summary>
    private static readonly Dictionary<string, string> TabLabels = new()
    {
        ["Basic Logging"] = "Basic",
        ["Advanced RAM Logging"] = "Advanced",
        ["Live/Log Viewer"] = "Viewer",
        ["Fault Codes"] = "Faults",
        ["Actuator Tests"] = "Actuators",
        ["Dyno / Roller Mode"] = "Dyno",
        ["Software Update"] = "Update",
        ["Supported ECUs"] = "ECUs",
    };

    /// <summary>Line icons for the bottom tab bar, keyed by page title. A page with no entry keeps its glyph.</summary>
    private static readonly Dictionary<string, Geometry> TabIcons = new()
    {
        ["Basic Logging"] = P("M6.5 1.75A0.75 0.75 0 0 1 7.25 2v.75h1.5V2a0.75 0.75 0 0 1 1.5 0v.75h1.5V2a0.75 0.75 0 0 1 1.5 0v.75H15A2.75 2.75 0 0 1 17.75 5.5v.75H18.5a0.75 0.75 0 0 1 0 1.5h-.75v1.5H18.5a0.75 0.75 0 0 1 0 1.5h-.75v1.5H18.5a0.75 0.75 0 0 1 0 1.5h-.75v.75A2.75 2.75 0 0 1 15 17.5h-.75v.75a0.75 0.75 0 0 1 -1.5 0v-.75H11.25v.75a0.75 0.75 0 0 1 -1.5 0v-.75h-1.5v.75a0.75 0.75 0 0 1 -1.5 0v-.75H5A2.75 2.75 0 0 1 2.25 15V14.25H1.5a0.75 0.75 0 0 1 0 -1.5h.75v-1.5H1.5a0.75 0.75 0 0 1 0 -1.5h.75v-1.5H1.5a0.75 0.75 0 0 1 0 -1.5h.75V5A2.75 2.75 0 0 1 5 2.25h.75V1.5A0.75 0.75 0 0 1 6.5 1.75zM15 3.75H5A1.25 1.25 0 0 0 3.75 5v10A1.25 1.25 0 0 0 5 16.25h10A1.25 1.25 0 0 0 16.25 15V5A1.25 1.25 0 0 0 15 3.75zM7.5 7h5v5h-5z"),
        ["Advanced RAM Logging"] = P("M2.75 3h14.5A1.75 1.75 0 0 1 19 4.75v10.5A1.75 1.75 0 0 1 17.25 17H2.75A1.75 1.75 0 0 1 1 15.25V4.75A1.75 1.75 0 0 1 2.75 3zm.25 1.5v10.5h14v-10.5zM7.06 8.22l2.69 2.28-2.69 2.28-.97-1.14 1.63-1.38-1.63-1.38zM12.5 13.5h3v1.5h-3z"),
        ["Live/Log Viewer"] = P("M2.5 3.75A1.25 1.25 0 0 1 3.75 2.5h2.5A1.25 1.25 0 0 1 7.5 3.75v12.5A1.25 1.25 0 0 1 6.25 17.5h-2.5A1.25 1.25 0 0 1 2.5 16.25zm5.5 0A1.25 1.25 0 0 1 9.25 2.5h2.5A1.25 1.25 0 0 1 13 3.75v6.75a1.25 1.25 0 0 1 -1.25 1.25h-2.5A1.25 1.25 0 0 1 8 10.5zm5.5 0A1.25 1.25 0 0 1 14.75 2.5h2.5A1.25 1.25 0 0 1 18.5 3.75v9.75a1.25 1.25 0 0 1 -1.25 1.25h-2.5A1.25 1.25 0 0 1 14 13.5z"),
        ["Fault Codes"] = P("M10 2.5l8 14.5H2z M9.25 7h1.5v4.25h-1.5zm0 5.75h1.5v1.5h-1.5z"),
        ["Actuator Tests"] = P("M10 17.5a7.5 7.5 0 1 1 0 -15 7.5 7.5 0 0 1 0 15zm-.75-5.25h1.5v-4h-1.5zm0 2H10.6v1.5H9.25z"),
        ["Dyno / Roller Mode"] = P("M10 17.5A7.5 7.5 0 0 1 2.5 10a7.5 7.5 0 0 1 15 0 7.5 7.5 0 0 1 -7.5 7.5zm5.67 -6.83H12.5V7.83h-1.5v3.84H6.33V7.83h-1.5V14h12.34z"),
        ["Connection"] = P("M0 0"),
        ["Software Update"] = P("M10 6.25a3.75 3.75 0 1 1 0 7.5 3.75 3.75 0 0 1 0 -7.5zm0 -2.25l.88-2.12 1.06 .44-.88 2.12 1.97.82 .82-1.97 1.06 .44-.82 1.97 2.12 .88-.44 1.06-2.12-.88-.82 1.97-1.06-.44 .82-1.97-1.97-.82-.82 1.97-1.06-.44.82-1.97-2.12-.88 .44-1.06 2.12 .88.82-1.97 1.06 .44zm-1.94 4.19l.52 1.24 1.24 .52-3.33 3.33-.52-1.24z"),
        ["Appearance"] = Icons.Palette,
        ["Toolbox"] = Icons.Toolbox,
        ["BMW EDC17 Flash"] = Icons.Bolt,
        ["Guided Diagnostics"] = Icons.Stethoscope,
    };

    /// <summary>
    /// Runs while the static icon table is first built, so each path is parsed once and shared by
    /// every instance.
    /// </summary>
    private static Geometry P(string data) => StreamGeometry.Parse(data);

    /// <summary>
    /// Unavailable pages are dimmed to 0.4 opacity rather than hidden, so they stay visible and can
    /// still show their tip.
    /// </summary>
    public double NavOpacity => IsAvailable ? 1 : 0.4;
    /// <summary>
    /// Null unless the page is unavailable and has a non-empty reason, so a binding gets no tip for
    /// available pages or a blank reason.
    /// </summary>
    public string? UnavailableTip => !IsAvailable && UnavailableReason.Length > 0 ? UnavailableReason : null;

    public string Title { get; }
    public string Glyph { get; }
    /// <summary>
    /// Null when the title has no icon entry; the page then keeps its glyph.
    /// </summary>
    public Geometry? TabIcon => TabIcons.TryGetValue(Title, out var g) ? g : null;
    public string TabLabel => TabLabels.TryGetValue(Title, out var l) ? l : Title;
    public ViewModelBase Page { get; }
    public bool OpensOwnWindow { get; }

    /// <summary>
    /// The title is fixed here, and both tab lookups depend on it matching a table key.
    /// </summary>
    public NavPageViewModel(string title, string glyph, ViewModelBase page, bool opensOwnWindow = false)
    {
        Title = title;
        Glyph = glyph;
        Page = page;
        OpensOwnWindow = opensOwnWindow;
    }
}
