/*
 * Adapts a two-row grid view for narrow widths. One call finds the top-row control and wraps it
 * for vertical scrolling unless a ScrollViewer is already there. It then subscribes a size handler
 * that recomputes the row cap and margin on every resize from the margin captured at call time.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Responsive sizing for narrow windows and phones. When the view's width drops below the
/// compact breakpoint, two changes apply. The auto-sized top row is capped at 60% of the
/// view's height, with a floor of 260. The root margin shrinks to at most 8 on each side.
/// The control in the top row is made scrollable so its content stays reachable when capped.
/// Wide views keep their original row height and margin.
/// </summary>
public static class PhoneFit
{
    /// <summary>
    /// Widths strictly below this count as compact, so exactly 720 is wide.
    /// </summary>
    private const double CompactBelow = 720d;

    /// <summary>
    /// Wrapping is skipped when a ScrollViewer is already present, but every call that passes the
    /// shape checks subscribes another SizeChanged handler.
    /// </summary>
    public static void Apply(Control view)
    {
        // Only a UserControl whose direct content is a Grid qualifies.
        if (view is not UserControl { Content: Grid root })
            return;

        // Only a root with exactly two rows, an auto-sized top row over a star row,
        // is handled; every other shape is left alone.
        if (root.RowDefinitions.Count != 2
            || root.RowDefinitions[0].Height.GridUnitType != GridUnitType.Auto
            || root.RowDefinitions[1].Height.GridUnitType != GridUnitType.Star)
        {
            return;
        }

        Control? column = null;
        // The first row-0 child in child order wins. Children with no Grid.Row set also count as
        // row 0.
        foreach (var child in root.Children)
        {
            if (child is Control c && Grid.GetRow(c) == 0)
            {
                column = c;
                break;
            }
        }
        if (column == null)
            return;

        // Make the top-row content scrollable: a Border's content is wrapped inside the
        // Border (unless it already is a ScrollViewer); any other control that is not
        // already a ScrollViewer is wrapped in place in the grid.
        if (column is not ScrollViewer)
        {
            if (column is Border wrap && wrap.Child != null)
            {
                if (wrap.Child is not ScrollViewer)
                {
                    var child = wrap.Child;
                    // The child is detached first so it has no parent when handed to the
                    // ScrollViewer.
                    wrap.Child = null;
                    wrap.Child = new ScrollViewer
                    {
                        Content = child,
                        VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                    };
                }
            }
            else
            {
                // The wrapper is reinserted at the same index so the children keep their order.
                int at = root.Children.IndexOf(column);
                root.Children.RemoveAt(at);
                var scroller = new ScrollViewer
                {
                    Content = column,
                    VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                };
                // The wrapper needs its own row because the grid now lays it out instead of the
                // original control.
                Grid.SetRow(scroller, 0);
                root.Children.Insert(at, scroller);
            }
        }

        // The margin is captured once, so a wide resize restores the designed margin rather than a
        // trimmed one.
        var original = root.Margin;
        view.SizeChanged += (_, e) =>
        {
            // A zero width, as before first layout, counts as wide.
            bool compact = e.NewSize.Width > 0 && e.NewSize.Width < CompactBelow;
            // At 700 wide, a height of 800 caps the row at 480, while 300 gives max(260, 180) =
            // 260. A zero height leaves the row uncapped.
            root.RowDefinitions[0].MaxHeight = compact && e.NewSize.Height > 0
                ? Math.Max(260, e.NewSize.Height * 0.6)
                : double.PositiveInfinity;
            // A margin of 16,24,4,16 becomes 8,8,4,8. Sides already under 8 are kept.
            root.Margin = compact
                ? new Thickness(
                    Math.Min(original.Left, 8),
                    Math.Min(original.Top, 8),
                    Math.Min(original.Right, 8),
                    Math.Min(original.Bottom, 8))
                : original;
        };
    }
}
