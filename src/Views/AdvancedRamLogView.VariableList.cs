/*
 * Builds each row of the variable list in code and turns a press-and-drag on a header handle into
 * a drag-and-drop operation. The view's XAML attaches three pointer handlers to the header border
 * named VariableHeaderDrag. Press records the start point and captures the pointer, move opens the
 * drag once the pointer has travelled 4px, and release drops the capture; the header takes the drop
 * and swaps the Variable column with the column under the pointer. The row template builds
 * a fresh Grid for each item, binds each cell to a property of that item, and takes fonts, brushes
 * and sizes from resources. `_hdrPressPos` and `_hdrDragging` are shared by the three handlers and
 * reset on every left press.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Logging;

namespace J2534RamLogger.Avalonia.Views;

public partial class AdvancedRamLogView : UserControl
{
    // ─── Variable row template ──────────────────────────────────────────
    // Checkbox | name | value | units | sparkline | min | max | description,
    // separated by 6px gutters; the last column takes the remaining width.

    internal IDataTemplate VariableRowTemplate => new FuncDataTemplate<object>((_, _) => BuildVariableRow());

    private Control BuildVariableRow()
    {
        // Content sits in columns 0, 1, 3, 5, 7, 9, 11 and 13. Every even column from 2 on is a
        // 6px gutter, so the checkbox and name columns are adjacent with no gutter between them.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30,220,6,70,6,50,6,130,6,60,6,60,6,*"),
        };
        BindResource(row, Grid.MinHeightProperty, "AppRowMinHeight");
        row.Loaded += OnRowGridLoaded;

        var check = new CheckBox();
        Grid.SetColumn(check, 0);
        check.Classes.Add("rowCheck");
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Log"));
        check.Bind(CheckBox.IsEnabledProperty, new Binding("Selectable"));
        row.Children.Add(check);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(ToolTip.TipProperty, new Binding("Name"));
        BindResource(name, TextBlock.FontSizeProperty, "AppRowFontSize");
        row.Children.Add(name);

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(value, 3);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        BindResource(value, TextBlock.FontSizeProperty, "AppRowFontSize");
        row.Children.Add(value);

        var units = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(units, 5);
        units.Bind(TextBlock.TextProperty, new Binding("Unit"));
        BindResource(units, TextBlock.FontSizeProperty, "AppRowFontSize");
        BindResource(units, TextBlock.ForegroundProperty, "AppTextDimBrush");
        row.Children.Add(units);

        var sparkline = new SparklineControl();
        Grid.SetColumn(sparkline, 7);
        // A Binding with no path passes the row's whole data item to the sparkline, not one of its
        // properties.
        sparkline.Bind(SparklineControl.SourceProperty, new Binding());
        BindResource(sparkline, SparklineControl.HeightProperty, "AppSparklineHeight");
        row.Children.Add(sparkline);

        var min = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(min, 9);
        min.Bind(TextBlock.TextProperty, new Binding("Min"));
        BindResource(min, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");
        BindResource(min, TextBlock.ForegroundProperty, "AppTextDimBrush");
        row.Children.Add(min);

        var max = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        Grid.SetColumn(max, 11);
        max.Bind(TextBlock.TextProperty, new Binding("Max"));
        BindResource(max, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");
        BindResource(max, TextBlock.ForegroundProperty, "AppTextDimBrush");
        row.Children.Add(max);

        var description = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(description, 13);
        description.Bind(TextBlock.TextProperty, new Binding("Comment"));
        description.Bind(ToolTip.TipProperty, new Binding("Comment"));
        BindResource(description, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");
        BindResource(description, TextBlock.ForegroundProperty, "AppTextDimBrush");
        row.Children.Add(description);

        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row,
        };
        BindResource(border, Border.BorderBrushProperty, "AppBorderBrush");
        foreach (var cell in row.Children) Grid.SetColumn(cell, _colOf[Grid.GetColumn(cell)]);
        return border;
    }

    /// <summary>
    /// Binding to the resource observable, rather than reading the value once, makes the property
    /// follow later changes to the resource found from the target's position in the tree.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    // ─── Variable column drag-to-reorder ────────────────────────────────
    // Press down on the ⋮⋮ handle, drag past a small slop threshold to open
    // a DataTransfer drag with our own format ID, Release/Esc cancels; a
    // drop on the header moves the Variable column there.

    private Point _hdrPressPos;
    private PointerPressedEventArgs? _hdrPress;
    private bool _hdrDragging;

    private void OnHeaderDragPressed(object? sender, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(sender as Visual);
        // Only a left-button press arms the drag; other buttons leave the press position and the
        // capture as they were.
        if (pt.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
        _hdrPressPos = pt.Position;
        _hdrPress = e;
        _hdrDragging = false;       // latch the real drag only after threshold
        // Capture keeps move events arriving at the header after the pointer leaves it. The move
        // handler takes an existing capture as the sign that a press happened.
        e.Pointer.Capture(sender as IInputElement);
    }

    private async void OnHeaderPointerMoved(object? sender, PointerEventArgs e)
    {
        if (e.Pointer.Captured is not IInputElement capture) return;        // press didn't happen
        if (_hdrDragging) return;
        var pos = e.GetPosition(sender as Visual);
        double dx = pos.X - _hdrPressPos.X, dy = pos.Y - _hdrPressPos.Y;
        // Comparing squared distance with 16 avoids a square root. For example, dx=3 and dy=3 give
        // 18, which is at least 16, so the drag starts at about 4.2px.
        if (dx * dx + dy * dy < 16) return;                                 // below 4px slop
        // The latch is set before the await, so moves that arrive while the drag is running return
        // early instead of opening a second drag.
        _hdrDragging = true;

        var data = new DataTransfer();
        // The payload is only the fixed string VariableColumn, stored under
        // VariableColumnReorder.Format.
        data.Add(DataTransferItem.Create(VariableColumnReorder.Format, "VariableColumn"));
        try
        {
            // The handler is async void and waits here until the drag operation ends; the drag
            // starts from the press that armed it.
            await DragDrop.DoDragDropAsync(_hdrPress!, data, DragDropEffects.Move);
        }
        finally
        {
            // The finally block clears the latch and releases the capture even when DoDragDrop
            // throws, so the next press starts from a clean state.
            _hdrDragging = false;
            e.Pointer.Capture(null);
        }
    }

    /// <summary>Where each column of a freshly built row shows; a drop swaps two of them.</summary>
    private readonly int[] _colOf = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13];

    /// <summary>
    /// A dropped handle payload swaps the Variable column with the header column under the pointer
    /// (a gutter or the handle counts as the column after it); Description stays last, as it takes
    /// the remaining width. The header's cells and widths swap, and the rows are built again.
    /// </summary>
    private void OnHeaderDrop(object? sender, DragEventArgs e)
    {
        if (!e.DataTransfer.Contains(VariableColumnReorder.Format)) return;
        var cols = HeaderGrid.ColumnDefinitions;
        double x = e.GetPosition(HeaderGrid).X;
        int to = 0;
        while (to < cols.Count - 1 && x >= cols[to].ActualWidth) x -= cols[to++].ActualWidth;
        to |= 1;
        int from = _colOf[1];
        if (to == from || to == cols.Count - 1) return;
        foreach (var cell in HeaderGrid.Children)
            if (Grid.GetColumn(cell) is var c && (c == from || c == to)) Grid.SetColumn(cell, from + to - c);
        (cols[from].Width, cols[to].Width) = (cols[to].Width, cols[from].Width);
        _colOf[Array.IndexOf(_colOf, to)] = from;
        _colOf[1] = to;
        ChannelList.ItemTemplate = VariableRowTemplate;
        e.Handled = true;
    }

    private void OnHeaderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases capture only while the header still holds it. After a drag, the finally block
        // in the move handler has already cleared it.
        if (ReferenceEquals(e.Pointer.Captured, sender))
            e.Pointer.Capture(null);
    }
}
