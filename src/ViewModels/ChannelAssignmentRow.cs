/*
 * Wraps one channel's sample array as a bindable row whose Set, OwnAxis and manual colour changes
 * all call a single callback from the owner, while auto-colour and cursor changes only raise
 * property notifications. The toolkit-generated property setters call the partial On…Changed
 * hooks, and these re-raise every derived display property. ValueText reads the sample at the
 * cursor, with the index clamped into the array.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// One log channel as shown on the graph: 0=not used, 1..8=one Y axis (Set).
/// Each channel's trace has an auto colour which the user can override per channel.
/// </summary>
public sealed partial class ChannelAssignmentRow : ObservableObject
{
    /// <summary>
    /// The first entry matches what SetDisplay shows for a Set of zero or less.
    /// </summary>
    public static readonly string[] SetChoices = { "—", "1", "2", "3", "4", "5", "6", "7", "8" };

    /// <summary>
    /// Called after Set, OwnAxis or ColorArgb changes, but never for auto-colour or cursor updates.
    /// </summary>
    private readonly Action _onChanged;

    public ChannelAssignmentRow(string name, string unit, string comment, double[] data, Action onChanged)
    {
        Name = name;
        Unit = unit;
        Comment = comment;
        Data = data;
        _onChanged = onChanged;
    }

    public string Name { get; }
    public string Unit { get; }
    public string Comment { get; }
    public double[] Data { get; }

    /// <summary>Sample index at the graph cursor; -1 = use the last sample.</summary>
    public int CursorSample { get; private set; } = -1;

    /// <summary>0 = not drawn; 1..8 = Y axis.</summary>
    [ObservableProperty]
    private int _set;

    /// <summary>When true, the channel is drawn on its own Y axis.</summary>
    [ObservableProperty]
    private bool _ownAxis;

    /// <summary>Trace override as 0xAARRGGBB; 0 = use the auto colour.</summary>
    [ObservableProperty]
    private int _colorArgb;

    /// <summary>Auto colour for the trace (grey by default).</summary>
    [ObservableProperty]
    private int _autoColorArgb = unchecked((int)0xFF808080);

    /// <summary>The colour actually drawn: the manual override if set, else
    /// the auto colour.</summary>
    public int EffectiveColorArgb => ColorArgb == 0 ? AutoColorArgb : ColorArgb;

    public IBrush EffectiveBrush => GraphColorPalette.BrushFromArgb(EffectiveColorArgb);

    public bool IsAutoColor => ColorArgb == 0;

    public string TemplateKey => Name;
    public string SetDisplay => Set <= 0 ? "—" : Set.ToString();
    public bool ShowSetArrow => Set == 0;

    public void SetCursor(int sample)
    {
        // An unchanged cursor raises no notifications, so repeated calls with the same sample are
        // cheap.
        if (CursorSample == sample) return;
        CursorSample = sample;
        OnPropertyChanged(nameof(CursorSample));
        OnPropertyChanged(nameof(ValueText));
    }

    public string ValueText
    {
        get
        {
            if (Data == null || Data.Length == 0) return "—";
            // A cursor of -1, or one past the end, falls back to the last sample: with 100
            // samples, a cursor of 250 reads index 99.
            int i = CursorSample;
            if (i < 0) i = Data.Length - 1;
            else if (i >= Data.Length) i = Data.Length - 1;
            double v = Data[i];
            // NaN samples show as a dash, and G6 keeps six significant digits, so 1234.5678 shows
            // as "1234.57".
            return double.IsNaN(v) ? "—" : v.ToString("G6");
        }
    }

    /// <summary>
    /// With max 8, the cycle runs 0→1…8→0, and any value above max also wraps to 0.
    /// </summary>
    public void CycleSet(int max) => Set = Set >= max ? 0 : Set + 1;

    partial void OnSetChanged(int value)
    {
        OnPropertyChanged(nameof(SetDisplay));
        OnPropertyChanged(nameof(ShowSetArrow));
        _onChanged();
    }

    partial void OnOwnAxisChanged(bool value) => _onChanged();

    /// <summary>Picked colour name.</summary>
    public string ColorName
    {
        get => GraphColorPalette.NameFromArgb(ColorArgb);
        // Writing the name updates ColorArgb, whose change hook then raises ColorName.
        set => ColorArgb = GraphColorPalette.ArgbFromName(value);
    }

    partial void OnColorArgbChanged(int value)
    {
        OnPropertyChanged(nameof(ColorName));
        OnPropertyChanged(nameof(EffectiveColorArgb));
        OnPropertyChanged(nameof(EffectiveBrush));
        OnPropertyChanged(nameof(IsAutoColor));
        _onChanged();
    }

    /// <summary>
    /// Only the drawn colour is refreshed here, and the owner's callback is not called.
    /// </summary>
    partial void OnAutoColorArgbChanged(int value)
    {
        OnPropertyChanged(nameof(EffectiveColorArgb));
        OnPropertyChanged(nameof(EffectiveBrush));
    }
}
