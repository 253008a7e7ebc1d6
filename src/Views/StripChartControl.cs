/*
 * The log viewer's chart: one horizontal strip per graph set, stacked, over a shared sample axis.
 * In a strip, channels with the same unit share a Y scale (a "scale group"); a channel on its own
 * axis has a group of its own. Each group scales to what is visible unless the user fixed its
 * range (scale overrides, which templates save and restore). The overlay (a second log, A/B) is
 * drawn fainter in the same strips, shifted by OverlayOffsetSamples. A click or drag places the
 * cursor (SampleJumped), the wheel and KeyZoom zoom around the pointer or cursor, and the context
 * menu zooms and asks the owner to trim before / after the cursor or down to the visible range.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public sealed class StripChartControl : Control
{
    public static readonly StyledProperty<object?> SeriesSourceProperty = AvaloniaProperty.Register<StripChartControl, object?>(nameof(SeriesSource));
    public static readonly StyledProperty<object?> OverlaySourceProperty = AvaloniaProperty.Register<StripChartControl, object?>(nameof(OverlaySource));
    public static readonly StyledProperty<int> SetCountProperty = AvaloniaProperty.Register<StripChartControl, int>(nameof(SetCount), 1);
    public static readonly StyledProperty<bool> CenterCursorProperty = AvaloniaProperty.Register<StripChartControl, bool>(nameof(CenterCursor));
    public static readonly StyledProperty<int> PlaybackSampleProperty = AvaloniaProperty.Register<StripChartControl, int>(nameof(PlaybackSample), -1);
    public static readonly StyledProperty<int> OverlayOffsetSamplesProperty = AvaloniaProperty.Register<StripChartControl, int>(nameof(OverlayOffsetSamples));
    public static readonly StyledProperty<object?> TimeAxisProperty = AvaloniaProperty.Register<StripChartControl, object?>(nameof(TimeAxis));

    public object? SeriesSource { get => GetValue(SeriesSourceProperty); set => SetValue(SeriesSourceProperty, value); }
    public object? OverlaySource { get => GetValue(OverlaySourceProperty); set => SetValue(OverlaySourceProperty, value); }
    public int SetCount { get => GetValue(SetCountProperty); set => SetValue(SetCountProperty, value); }
    /// <summary>Keep the cursor in the middle of a zoomed view as it moves.</summary>
    public bool CenterCursor { get => GetValue(CenterCursorProperty); set => SetValue(CenterCursorProperty, value); }
    /// <summary>Cursor sample; -1 = none.</summary>
    public int PlaybackSample { get => GetValue(PlaybackSampleProperty); set => SetValue(PlaybackSampleProperty, value); }
    public int OverlayOffsetSamples { get => GetValue(OverlayOffsetSamplesProperty); set => SetValue(OverlayOffsetSamplesProperty, value); }
    /// <summary>Sample times in ms (double[]).</summary>
    public object? TimeAxis { get => GetValue(TimeAxisProperty); set => SetValue(TimeAxisProperty, value); }

    /// <summary>(mode, a, b): "before" / "after" the cursor a, or "between" a and b.</summary>
    public event Action<string, int, int>? TrimRequested;
    public event Action<int>? SampleJumped;
    public event Action<string>? StatusNote;

    private const double AxisW = 64, TimeH = 16;
    private readonly Dictionary<string, (double min, double max)> _scales = new(StringComparer.Ordinal);
    /// <summary>The visible window: first sample and how many; a span of 0 shows the whole log.</summary>
    private double _start, _span;

    static StripChartControl()
    {
        AffectsRender<StripChartControl>(SeriesSourceProperty, OverlaySourceProperty, SetCountProperty, PlaybackSampleProperty,
            OverlayOffsetSamplesProperty, TimeAxisProperty);
    }

    private IReadOnlyList<ChartStaticSeries> Series => SeriesSource as IReadOnlyList<ChartStaticSeries> ?? [];
    private IReadOnlyList<ChartStaticSeries> Overlay => OverlaySource as IReadOnlyList<ChartStaticSeries> ?? [];
    private double[] Times => TimeAxis as double[] ?? [];
    private int Count => Times.Length > 0 ? Times.Length : Series.Select(s => s.Data.Length).DefaultIfEmpty(0).Max();
    private double Span => _span > 0 ? _span : Math.Max(1, Count - 1);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == TimeAxisProperty) { _start = 0; _span = 0; }
        else if (change.Property == PlaybackSampleProperty && _span > 0 && PlaybackSample >= 0)
        {
            // Zoomed: follow the cursor, centred or a page at a time.
            if (CenterCursor) Show(PlaybackSample - _span / 2, _span);
            else if (PlaybackSample < _start || PlaybackSample > _start + _span) Show(PlaybackSample, _span);
        }
    }

    private void Show(double start, double span)
    {
        double max = Math.Max(1, Count - 1);
        span = Math.Clamp(span, Math.Min(10, max), max);
        _span = span >= max ? 0 : span;
        _start = _span == 0 ? 0 : Math.Clamp(start, 0, max - span);
        InvalidateVisual();
    }

    private void ZoomAround(double sample, double factor) => Show(sample - (sample - _start) * factor, Span * factor);
    private double ZoomCentre => PlaybackSample >= _start && PlaybackSample <= _start + Span ? PlaybackSample : _start + Span / 2;

    public void ZoomIn() => ZoomAround(ZoomCentre, 0.5);
    public void ZoomOut() => ZoomAround(ZoomCentre, 2);
    public void ZoomReset() => Show(0, 0);
    public void KeyZoom(bool zoomIn) { if (zoomIn) ZoomIn(); else ZoomOut(); }

    public void EnableContextMenu()
    {
        MenuItem Item(string header, Action act) { var m = new MenuItem { Header = header }; m.Click += (_, _) => act(); return m; }
        void Trim(string mode)
        {
            if (Count < 2) return;
            if (mode != "between" && PlaybackSample < 0) { StatusNote?.Invoke("Click the chart to place the cursor first."); return; }
            TrimRequested?.Invoke(mode, mode == "between" ? (int)Math.Round(_start) : PlaybackSample, (int)Math.Round(_start + Span));
        }
        ContextMenu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                Item("Zoom in", ZoomIn), Item("Zoom out", ZoomOut), Item("Show the whole log", ZoomReset), new Separator(),
                Item("Trim: cut everything before the cursor", () => Trim("before")),
                Item("Trim: cut everything after the cursor", () => Trim("after")),
                Item("Trim: keep only the visible range", () => Trim("between")),
            },
        };
    }

    // ---- scale groups -------------------------------------------------------

    private static string GroupOf(ChartStaticSeries s) => s.Set + "|" + (s.OwnAxis ? "#" + s.Name : s.Unit);

    /// <summary>Every scale group shown now, with a heading for the scales dialog.</summary>
    public IReadOnlyList<(string Group, string Header)> ScaleGroupsInUse() =>
        Series.Where(s => s.Set >= 1 && s.Set <= Math.Max(1, SetCount)).GroupBy(GroupOf)
            .Select(g => (g.Key, "Set " + g.First().Set + ": " + (g.First().OwnAxis ? g.First().Name + " (own axis)" : g.First().Unit.Length > 0 ? g.First().Unit : "(no unit)")))
            .ToList();

    public IReadOnlyDictionary<string, (double min, double max)> ScaleOverridesInUse()
    {
        var used = ScaleGroupsInUse().Select(g => g.Group).ToHashSet();
        return _scales.Where(kv => used.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public void ReplaceScaleOverrides(IReadOnlyDictionary<string, (double min, double max)> scales)
    {
        _scales.Clear();
        foreach (var kv in scales) _scales[kv.Key] = kv.Value;
        InvalidateVisual();
    }

    public bool GetScaleOverride(string group, out double min, out double max)
    {
        bool has = _scales.TryGetValue(group, out var s);
        (min, max) = s;
        return has;
    }

    public void SetScaleOverride(string group, double min, double max) { _scales[group] = (min, max); InvalidateVisual(); }
    public void ClearScaleOverride(string group) { _scales.Remove(group); InvalidateVisual(); }

    // ---- input ----------------------------------------------------------------

    private double SampleAt(double x) => _start + (x - AxisW) / Math.Max(1, Bounds.Width - AxisW) * Span;

    private void Jump(PointerEventArgs e)
    {
        if (Count < 1) return;
        SampleJumped?.Invoke((int)Math.Clamp(Math.Round(SampleAt(e.GetPosition(this).X)), 0, Count - 1));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Jump(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Jump(e);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        ZoomAround(SampleAt(e.GetPosition(this).X), e.Delta.Y > 0 ? 0.8 : 1.25);
        e.Handled = true;
    }

    // ---- drawing --------------------------------------------------------------

    public override void Render(DrawingContext dc)
    {
        var b = Bounds;
        dc.FillRectangle(Brushes.Transparent, new Rect(b.Size));
        int n = Count, sets = Math.Max(1, SetCount);
        double plotW = b.Width - AxisW, stripH = (b.Height - TimeH) / sets;
        if (n < 2 || plotW < 10 || stripH < 10) return;
        var dim = new SolidColorBrush(Color.FromArgb(160, 150, 155, 165));
        var grid = new Pen(new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)), 1);
        double start = _start, span = Span;
        double X(double sample) => AxisW + (sample - start) / span * plotW;
        var series = Series;
        var colors = series.Select((s, i) => s.ColorArgb != 0 ? s.ColorArgb : GraphColorPalette.AutoOrderArgb[i % GraphColorPalette.AutoOrderArgb.Length]).ToList();
        for (int set = 1; set <= sets; set++)
        {
            var strip = new Rect(AxisW, (set - 1) * stripH, plotW, stripH - 4);
            dc.DrawRectangle(null, grid, strip);
            var inSet = series.Select((s, i) => (s, i)).Where(p => p.s.Set == set).ToList();
            int row = 0;
            foreach (var g in inSet.GroupBy(p => GroupOf(p.s)))
            {
                // The group's range: fixed by the user, or what its channels show in the window.
                if (!_scales.TryGetValue(g.Key, out var r))
                {
                    double lo = double.MaxValue, hi = double.MinValue;
                    foreach (var (s, _) in g)
                        for (int i = Math.Max(0, (int)start); i <= Math.Min(s.Data.Length - 1, (int)Math.Ceiling(start + span)); i++)
                            if (!double.IsNaN(s.Data[i])) { lo = Math.Min(lo, s.Data[i]); hi = Math.Max(hi, s.Data[i]); }
                    r = lo > hi ? (0, 1) : lo == hi ? (lo - 1, hi + 1) : (lo, hi);
                }
                double Y(double v) => strip.Bottom - (v - r.min) / (r.max - r.min) * strip.Height;
                var brush = GraphColorPalette.BrushFromArgb(colors[g.First().i]);
                Text(dc, Fmt(r.max), new Point(2, strip.Top + row * 12), brush);
                Text(dc, Fmt(r.min), new Point(2, strip.Bottom - 12 - row * 12), brush);
                row++;
                foreach (var (s, i) in g)
                {
                    Line(dc, s.Data, 0, X, Y, start, span, plotW, new Pen(GraphColorPalette.BrushFromArgb(colors[i]), 1.2), strip);
                    foreach (var o in Overlay.Where(o => o.Set == set && o.Name == s.Name))
                        Line(dc, o.Data, OverlayOffsetSamples, X, Y, start, span, plotW,
                            new Pen(new SolidColorBrush(Color.FromUInt32(unchecked((uint)colors[i])), 0.5), 1, DashStyle.Dash), strip);
                }
            }
            var names = string.Join("   ", inSet.Select(p => p.s.Name + (p.s.Unit.Length > 0 ? " [" + p.s.Unit + "]" : "")));
            Text(dc, names, new Point(AxisW + 4, strip.Top + 2), dim);
        }
        var t = Times;
        string Sec(double sample) => t.Length == n ? ((t[(int)Math.Clamp(Math.Round(sample), 0, n - 1)] - t[0]) / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " s" : ((int)sample).ToString();
        Text(dc, Sec(start), new Point(AxisW, b.Height - TimeH + 2), dim);
        var endText = Text(dc, Sec(start + span), new Point(0, 0), null);
        Text(dc, Sec(start + span), new Point(b.Width - endText.Width - 2, b.Height - TimeH + 2), dim);
        if (PlaybackSample >= start && PlaybackSample <= start + span)
        {
            double cx = X(PlaybackSample);
            dc.DrawLine(new Pen(Brushes.OrangeRed, 1), new Point(cx, 0), new Point(cx, b.Height - TimeH));
            Text(dc, Sec(PlaybackSample), new Point(cx + 3, b.Height - TimeH + 2), Brushes.OrangeRed);
        }
    }

    /// <summary>One trace clipped to the strip; with more samples than pixels, each pixel column draws its min..max.</summary>
    private static void Line(DrawingContext dc, double[] data, int shift, Func<double, double> X, Func<double, double> Y,
        double start, double span, double plotW, Pen pen, Rect strip)
    {
        int first = Math.Max(0, (int)Math.Floor(start) - shift), last = Math.Min(data.Length - 1, (int)Math.Ceiling(start + span) - shift);
        if (last <= first) return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            bool open = false;
            int step = Math.Max(1, (int)((last - first) / plotW / 2));
            for (int i = first; i <= last; i += step)
            {
                int end = Math.Min(last, i + step - 1);
                double lo = double.MaxValue, hi = double.MinValue;
                for (int k = i; k <= end; k++) if (!double.IsNaN(data[k])) { lo = Math.Min(lo, data[k]); hi = Math.Max(hi, data[k]); }
                if (lo > hi) { if (open) ctx.EndFigure(false); open = false; continue; }
                double x = X(i + shift);
                var p1 = new Point(x, Math.Clamp(Y(lo), strip.Top, strip.Bottom));
                var p2 = new Point(x, Math.Clamp(Y(hi), strip.Top, strip.Bottom));
                if (!open) { ctx.BeginFigure(p1, false); open = true; } else ctx.LineTo(p1);
                if (hi != lo) ctx.LineTo(p2);
            }
            if (open) ctx.EndFigure(false);
        }
        using (dc.PushClip(strip)) dc.DrawGeometry(null, pen, geo);
    }

    private static FormattedText Text(DrawingContext dc, string s, Point at, IBrush? brush)
    {
        var ft = new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, brush ?? Brushes.Gray);
        if (brush != null) dc.DrawText(ft, at);
        return ft;
    }

    private static string Fmt(double v) => v.ToString(Math.Abs(v) >= 100 ? "0" : "0.##", CultureInfo.InvariantCulture);
}
