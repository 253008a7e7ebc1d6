/*
 * Sizes and resizes the columns of a header grid and mirrors those widths onto row grids. AutoFit
 * measures text to set one header column. ColumnWidthSync then copies fixed header widths to every
 * registered row, so ApplyToAll must run after any header change. ColumnDragHelper needs
 * OnPressed, then OnMoved, then OnReleased. DoubleClickTracker compares each click with the one
 * before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

internal static class ChannelGridInteractions
{
    /// <summary>
    /// Known keys map to odd indices two apart, which is the spacing ColumnDragHelper assumes. Any
    /// other key gives -1, and AutoFit ignores that.
    /// </summary>
    public static int LeftColumnIndexFor(string key) => key switch
    {
        "Name" => 1,
        "Value" => 3,
        "Unit" => 5,
        "Trend" => 7,
        "Min" => 9,
        "Max" => 11,
        _ => -1,
    };

    /// <summary>
    /// Only the header column changes, so rows follow only after ColumnWidthSync.ApplyToAll.
    /// </summary>
    public static void AutoFit(Grid headerGrid, int columnIndex, IEnumerable<string> values, string header, bool monospace = false)
    {
        var family = monospace
            ? new FontFamily("Cascadia Code,Consolas,monospace")
            : FontFamily.Default;
        var widest = Measure(header, 10.5, family, bold: true);
        foreach (var v in values)
        {
            var width = Measure(v ?? "", 11.5, family, bold: false);
            if (width > widest) widest = width;
        }

        // Adds padding and clamps the result: widest 80 gives 102, widest 5 gives 30, and widest
        // 600 gives 500.
        var fitted = Math.Clamp(widest + 22, 30, 500);
        if (columnIndex >= 0 && columnIndex < headerGrid.ColumnDefinitions.Count)
            headerGrid.ColumnDefinitions[columnIndex].Width = new GridLength(fitted);
    }

    private static double Measure(string text, double size, FontFamily family, bool bold)
    {
        // Null text is measured as empty, so it adds no width.
        return new FormattedText(
            text ?? "",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(family, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal, FontStretch.Normal),
            size,
            Brushes.Black).Width;
    }

    // keeps every row grid's column widths locked to the header's
    public sealed class ColumnWidthSync
    {
        private readonly Grid _header;
        private readonly List<Grid> _rows;

        public ColumnWidthSync(Grid headerGrid)
        {
            _header = headerGrid;
            _rows = new List<Grid>();
        }

        /// <summary>
        /// The width is applied before the duplicate check, so registering the same grid twice is
        /// harmless.
        /// </summary>
        public void Register(Grid rowGrid)
        {
            Apply(rowGrid);
            if (!_rows.Contains(rowGrid))
                _rows.Add(rowGrid);
        }

        public void Apply(Grid rowGrid)
        {
            // Using the smaller count lets a row with fewer columns than the header take only the
            // widths it has.
            var count = Math.Min(_header.ColumnDefinitions.Count, rowGrid.ColumnDefinitions.Count);
            for (var i = 0; i < count; i++)
            {
                var source = _header.ColumnDefinitions[i].Width;
                // Star widths are skipped, so a row's own star column keeps filling the leftover
                // space.
                if (!source.IsStar)
                    rowGrid.ColumnDefinitions[i].Width = source;
            }
        }

        public void ApplyToAll()
        {
            foreach (var rowGrid in _rows)
                Apply(rowGrid);
        }
    }

    public sealed class DoubleClickTracker
    {
        private object _lastTarget;
        private DateTime _lastTime;

        public bool IsDoubleClick(object target)
        {
            var now = DateTime.Now;
            var isDouble = ReferenceEquals(target, _lastTarget) && (now - _lastTime).TotalMilliseconds < 400;
            // Clearing the target after a match stops a third quick click from counting as another
            // double.
            _lastTarget = isDouble ? null : target;
            _lastTime = now;
            return isDouble;
        }
    }

    // live drag-resize redistributing the two neighbouring columns' widths.
    public sealed class ColumnDragHelper
    {
        private readonly Grid _header;
        private Point? _start;
        private int _leftCol;
        private int _rightCol;
        private double _startLeftW;
        private double _startRightW;
        private bool _rightIsStar;

        public ColumnDragHelper(Grid headerGrid)
        {
            _header = headerGrid;
        }

        public void OnPressed(Control splitter, PointerPressedEventArgs e, int leftCol)
        {
            _leftCol = leftCol;
            // A column index past the end becomes -1, which is treated like a star column, so only
            // the left column resizes.
            _rightCol = leftCol + 2;
            if (_rightCol >= _header.ColumnDefinitions.Count)
                _rightCol = -1;

            _startLeftW = _header.ColumnDefinitions[_leftCol].Width.Value;
            _rightIsStar = _rightCol < 0 || _header.ColumnDefinitions[_rightCol].Width.IsStar;
            _startRightW = _rightIsStar ? 0 : _header.ColumnDefinitions[_rightCol].Width.Value;
            _start = e.GetPosition(_header);
            // Capturing the pointer keeps move events coming to the splitter after the pointer
            // leaves it.
            e.Pointer.Capture(splitter);
        }

        public void OnMoved(PointerEventArgs e)
        {
            if (_start is not Point start)
                return;

            // Widths come from the starting values plus the total offset, not step by step. From
            // 100 and 120, a drag of +30 gives 130 and 90. Each side is held at 30 or more, so
            // clamping can change their sum.
            var delta = e.GetPosition(_header).X - start.X;
            _header.ColumnDefinitions[_leftCol].Width = new GridLength(Math.Max(30, _startLeftW + delta));
            if (!_rightIsStar)
                _header.ColumnDefinitions[_rightCol].Width = new GridLength(Math.Max(30, _startRightW - delta));
        }

        public void OnReleased(PointerReleasedEventArgs e)
        {
            // Clearing the start point makes any later OnMoved do nothing until the next press.
            _start = null;
            e.Pointer.Capture(null);
        }
    }
}
