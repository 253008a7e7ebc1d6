/*
 * Makes a grid row keep the height a user sets with a GridSplitter by way of an attached boolean.
 * When it is set true, the saved height is applied to the row below the splitter as it joins the
 * visual tree, and the row's rounded height is saved after each drag. Both paths find the row
 * through the splitter's parent Grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

public static class SplitterMemory
{
    /// <summary>
    /// All remembering splitters share this one key, so they read and overwrite the same saved
    /// height.
    /// </summary>
    public const string PrefKey = "ActivityPaneHeight";

    public static readonly AttachedProperty<bool> RememberProperty =
        AvaloniaProperty.RegisterAttached<GridSplitter, bool>(
            "Remember", typeof(SplitterMemory));

    public static void SetRemember(GridSplitter o, bool v) => o.SetValue(RememberProperty, v);
    public static bool GetRemember(GridSplitter o) => o.GetValue(RememberProperty);

    static SplitterMemory()
    {
        RememberProperty.Changed.AddClassHandler<GridSplitter>((s, e) =>
        {
            // Unhooking first keeps repeated true assignments from adding duplicate handlers, and
            // leaves none when set false.
            s.AttachedToVisualTree -= OnAttached;
            s.RemoveHandler(Thumb.DragCompletedEvent, OnDragCompleted);
            if (e.NewValue is true)
            {
                s.AttachedToVisualTree += OnAttached;
                s.AddHandler(Thumb.DragCompletedEvent, OnDragCompleted,
                    RoutingStrategies.Bubble, handledEventsToo: true);
                // A splitter already in the tree will not raise AttachedToVisualTree again, so the
                // height is applied now.
                if (s.IsAttachedToVisualTree()) Apply(s);
            }
        });
    }

    static void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    { if (sender is GridSplitter s) Apply(s); }

    // DragCompleted has already fired, so read the row's realised height,
    // rounded to int.
    static void OnDragCompleted(object? sender, VectorEventArgs e)
    {
        if (sender is not GridSplitter s) return;
        var row = PaneRow(s);
        if (row is null) return;
        int h = (int)System.Math.Round(row.ActualHeight);
        // A drag ending below the rounded-up minimum is not saved; with MinHeight 80.4, only 81 or
        // more is stored.
        if (h >= (int)System.Math.Ceiling(row.MinHeight) && h > 0)
            UiPrefs.SetInt(PrefKey, h);
    }

    static RowDefinition? PaneRow(GridSplitter s)
    {
        if (s.Parent is not Grid g) return null;
        int r = Grid.GetRow(s) + 1;     // the pane is the row below the splitter
        // Returns null when the splitter sits in the grid's last row.
        return (r >= 1 && r < g.RowDefinitions.Count) ? g.RowDefinitions[r] : null;
    }

    internal static double? Clamp(int saved, double min, double max)
    {
        // The default of 0 from Apply means nothing is saved, so the row keeps its current height.
        if (saved <= 0) return null;
        double h = saved;
        if (min > 0 && h < min) h = min;
        // A max that is not a finite positive number is ignored; saved 500, min 100, max 400 gives
        // 400.
        if (!double.IsNaN(max) && !double.IsInfinity(max) && max > 0 && h > max) h = max;
        return h;
    }

    static void Apply(GridSplitter s)
    {
        try
        {
            if (!s.IsVisible) return;
            var row = PaneRow(s); if (row is null) return;
            var v = Clamp(UiPrefs.GetInt(PrefKey, 0), row.MinHeight, row.MaxHeight);
            if (v is not null) row.Height = new GridLength(v.Value, GridUnitType.Pixel);
        }
        catch { }
    }
}
