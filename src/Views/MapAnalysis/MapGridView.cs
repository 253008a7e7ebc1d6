/*
 * Draws a table of values as one grid inside a scroll viewer, so headers and cells scroll
 * together. Show builds the whole grid in one pass from callbacks the caller supplies for cell
 * text, colour style and an optional tooltip. It uses MapUi to pick readable text colours, then
 * replaces the viewer's content, and Clear empties it. Each call to Show rebuilds every control,
 * so the callbacks are queried again for every cell.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views.MapAnalysis;

/// <summary>
/// A composed heat-map grid: a corner cell, a row of column headers and one
/// header + N value-cells per row, all inside a single scrolling <see cref="ScrollViewer"/>.
/// Each cell is a bordered coloured block with a tooltip, so the whole table
/// scrolls together.
/// </summary>
internal sealed class MapGridView : ScrollViewer
{
    public MapGridView()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    /// <summary>
    /// The header counts set the grid size. text, style and tip are called once per cell in
    /// row-major order, with (row, column) indices that must be valid for the caller's data. With
    /// no headers only the corner cell is drawn.
    /// </summary>
    public void Show(string corner, IReadOnlyList<string> colHeads, IReadOnlyList<string> rowHeads,
        Func<int, int, string> text, Func<int, int, (Color bg, bool issue, bool estimated)> style,
        Func<int, int, string> tip = null, double cellW = 58)
    {
        var cols = colHeads.Count;
        var rows = rowHeads.Count;
        var grid = new Grid { Margin = new Thickness(4) };
        // Column 0 holds the row headers at a fixed width of 64; the value columns use cellW.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(64)));
        for (var c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(cellW)));
        // rows + 1 definitions, all 24 high: row 0 is the header row, and data row r goes in grid
        // row r + 1.
        for (var r = 0; r <= rows; r++) grid.RowDefinitions.Add(new RowDefinition(new GridLength(24)));

        var mono = new FontFamily("Menlo,Cascadia Code,Consolas,monospace");

        // Local helper that sets a control's grid position and adds it to the grid being built.
        void Place(Control c, int col, int row)
        {
            Grid.SetColumn(c, col);
            Grid.SetRow(c, row);
            grid.Children.Add(c);
        }

        // corner
        Place(new TextBlock { Text = corner, FontSize = 10, Foreground = MapUi.Dim, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }, 0, 0);
        // col headers
        for (var c = 0; c < cols; c++)
            Place(new TextBlock { Text = colHeads[c], FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = MapUi.Dim, FontFamily = mono, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }, c + 1, 0);
        // rows
        for (var r = 0; r < rows; r++)
        {
            Place(new TextBlock { Text = rowHeads[r], FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = MapUi.Dim, FontFamily = mono, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 6, 0) }, 0, r + 1);
            for (var c = 0; c < cols; c++)
            {
                var (bg, issue, estimated) = style(r, c);
                // text colour: estimated cells override the bg-derived pick
                IBrush fg = MapUi.Text(bg);
                // Estimated cells get grey text, lighter on dark backgrounds and darker on light
                // ones, using the same 140 luma threshold as MapUi.Text.
                if (estimated) fg = MapUi.Luma(bg) < 140 ? new SolidColorBrush(Color.FromRgb(190, 190, 190)) : new SolidColorBrush(Color.FromRgb(120, 120, 120));
                var cell = new Border
                {
                    Background = new SolidColorBrush(bg),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
                    BorderThickness = new Thickness(0.5),
                    Child = new TextBlock
                    {
                        Text = text(r, c),
                        FontSize = 11,
                        FontFamily = mono,
                        FontStyle = issue ? FontStyle.Italic : FontStyle.Normal,
                        Foreground = fg,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                // A null tip callback, or a null string for a cell, leaves that cell without a
                // tooltip.
                var t = tip == null ? null : tip(r, c);
                if (t != null) ToolTip.SetTip(cell, t);
                Place(cell, c + 1, r + 1);
            }
        }

        // Assigning the new grid replaces any previous table in one step.
        Content = grid;
    }

    public void Clear() => Content = null;
}
