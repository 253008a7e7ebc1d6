/*
 * Builds one row per unit group, with Min and Max boxes filled from the chart's current override,
 * and on OK writes each row back to the chart. A row is fixed only when both boxes parse as
 * numbers. Any other row, including one with a single box filled, has its override cleared and
 * scales automatically. AppliedSummary stays null after Cancel, so the caller can tell whether
 * anything was applied.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>Minimal modal for per-unit axis scales.</summary>
public partial class ScalesDialogWindow : Window
{
    /// <summary>
    /// Each entry pairs the group key with its two boxes, so OnOkClick can write values back
    /// without searching the visual tree.
    /// </summary>
    private readonly List<(string Group, TextBox MinText, TextBox MaxText)> _rows = new();
    private readonly StripChartControl _chart;

    public string? AppliedSummary { get; private set; }

    public ScalesDialogWindow()
    {
        InitializeComponent();
    }

    public ScalesDialogWindow(StripChartControl chart, IReadOnlyList<(string Group, string Header)> groups)
        : this()
    {
        _chart = chart;
        foreach (var (group, header) in groups)
        {
            // A group with no override gets blank boxes, so an untouched row stays automatic on
            // OK. Invariant formatting here matches the invariant parsing in OnOkClick.
            bool has = chart.GetScaleOverride(group, out double min, out double max);
            var minBox = new TextBox { Width = 100, Text = has ? min.ToString(CultureInfo.InvariantCulture) : "" };
            var maxBox = new TextBox { Width = 100, Text = has ? max.ToString(CultureInfo.InvariantCulture) : "" };
            var grid = new Grid();
            // The 180,*,* columns match the header grid in the markup, so values line up under
            // Axis, Min and Max.
            grid.ColumnDefinitions.Add(new ColumnDefinition(180, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var nameLabel = new TextBlock { Text = header, FontSize = 11.5, VerticalAlignment =
                global::Avalonia.Layout.VerticalAlignment.Center, TextTrimming =
                global::Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(minBox, 1); minBox.Margin = new global::Avalonia.Thickness(8, 0, 0, 0);
            Grid.SetColumn(maxBox, 2); maxBox.Margin = new global::Avalonia.Thickness(8, 0, 0, 0);
            grid.Children.Add(nameLabel); grid.Children.Add(minBox); grid.Children.Add(maxBox);
            RowsPanel.Children.Add(grid);
            _rows.Add((group, minBox, maxBox));
        }
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        int fixedCount = 0, autoCount = 0;
        foreach (var (group, minBox, maxBox) in _rows)
        {
            // NumberStyles.Any with the invariant culture accepts "1,000.5" as 1000.5 and "(5)" as
            // -5, while blank text fails to parse.
            bool hasMin = double.TryParse(minBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double min);
            bool hasMax = double.TryParse(maxBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double max);
            if (hasMin && hasMax)
            {
                _chart.SetScaleOverride(group, min, max);
                fixedCount++;
            }
            else
            {
                _chart.ClearScaleOverride(group);
                autoCount++;
            }
        }
        // For example, three rows with two fully filled give "2 fixed, 1 auto."
        AppliedSummary = $"Axis scales applied: {fixedCount} fixed, {autoCount} auto.";
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
