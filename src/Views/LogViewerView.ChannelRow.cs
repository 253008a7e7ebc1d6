/*
 * Builds the visual tree for one channel row in code and returns it wrapped in a Border that draws
 * a line along the bottom. Text, visibility, check state and swatch color are bound by path to the
 * row's DataContext. Sizes and brushes come from named theme resources through BindResource, so
 * they change when those resources change. Each row gets its own two flyouts over the shared set
 * and palette lists, and its Loaded and click events go to handlers elsewhere in the class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class LogViewerView : UserControl
{
    /// <summary>
    /// One channel row: name, unit, set chooser, color swatch, own-axis
    /// toggle and description, separated by a bottom border line.
    /// </summary>
    private Control BuildChannelRow()
    {
        // Even columns hold the six controls and odd columns are 6 px gaps. The fixed widths add
        // up to 130+50+46+54+44 = 324 px plus 5×6 = 30 px of gaps, so 354 px. With the 24 px of
        // side margin, the description column gets only the width beyond 378 px.
        var rowGrid = new Grid
        {
            Margin = new Thickness(12, 0, 12, 0),
            ColumnDefinitions = new ColumnDefinitions("130,6,50,6,46,6,54,6,44,6,*"),
        };
        // The minimum row height comes from a resource rather than a constant, so every row
        // follows the theme value.
        BindResource(rowGrid, Layoutable.MinHeightProperty, "AppRowMinHeight");
        // Every call builds a new grid with its own Loaded subscription, so the handler runs once
        // for each row that is loaded.
        rowGrid.Loaded += OnRowGridLoaded;

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameText, 0);
        // Name is bound both as the text and as the tooltip, so a name cut short by the ellipsis
        // can still be read in full on hover.
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.FontSizeProperty, "AppRowFontSize");
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        rowGrid.Children.Add(nameText);

        var unitText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 4, 0),
        };
        Grid.SetColumn(unitText, 2);
        unitText.Bind(TextBlock.TextProperty, new Binding("Unit"));
        BindResource(unitText, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");
        BindResource(unitText, TextBlock.ForegroundProperty, "AppTextDimBrush");
        rowGrid.Children.Add(unitText);

        // Set chooser: current set label plus a dropdown arrow, opening a
        // list of the available sets below the button.
        var setLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        setLabel.Bind(TextBlock.TextProperty, new Binding("SetDisplay"));
        BindResource(setLabel, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");

        var setArrow = new TextBlock
        {
            Text = "▾",
            FontSize = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0),
        };
        BindResource(setArrow, TextBlock.ForegroundProperty, "AppTextDimBrush");
        // When ShowSetArrow is false only the arrow is hidden; the label and the button's flyout
        // stay as they are.
        setArrow.Bind(Visual.IsVisibleProperty, new Binding("ShowSetArrow"));

        var setContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        setContent.Children.Add(setLabel);
        setContent.Children.Add(setArrow);

        // The transparent background, zero border and MinHeight 0 let the button shrink to its
        // label instead of a theme minimum. The flyout's ItemsSource is the static SetChoices
        // list, shared by all rows. The item template ignores both of its arguments, and the list
        // data reaches each built item through its DataContext.
        var setButton = new Button
        {
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(0, 0, 4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Flyout = new Flyout
            {
                Placement = PlacementMode.Bottom,
                Content = new ItemsControl
                {
                    ItemsSource = ChannelAssignmentRow.SetChoices,
                    ItemTemplate = SetPickItemTemplate,
                },
            },
            Content = setContent,
        };
        Grid.SetColumn(setButton, 4);
        // The button opens its flyout by itself, and this Click handler runs as well on the same
        // click.
        setButton.Click += OnSetButtonClick;
        rowGrid.Children.Add(setButton);

        // Color swatch: shows the row's color, marks an automatic color
        // with a small "a", and opens the palette below the button.
        var autoMark = new TextBlock
        {
            Text = "a",
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0x99000000),
            Margin = new Thickness(2, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The "a" is shown only while IsAutoColor is true, so a chosen color shows a plain swatch.
        autoMark.Bind(Visual.IsVisibleProperty, new Binding("IsAutoColor"));

        // The swatch is a fixed 28 px wide inside the 54 px column, and its height comes from the
        // AppSwatchHeight resource.
        var swatch = new Border
        {
            Width = 28,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            Child = autoMark,
        };
        BindResource(swatch, Layoutable.HeightProperty, "AppSwatchHeight");
        // The fill is bound to the row's EffectiveBrush, so a new color choice repaints the swatch at
        // once.
        swatch.Bind(Border.BackgroundProperty, new Binding("EffectiveBrush"));
        BindResource(swatch, Border.BorderBrushProperty, "AppBorderBrush");

        var colorButton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Flyout = new Flyout
            {
                Placement = PlacementMode.Bottom,
                Content = new ItemsControl
                {
                    ItemsSource = GraphColorPalette.Choices,
                    ItemTemplate = ColorPickItemTemplate,
                },
            },
            Content = swatch,
        };
        Grid.SetColumn(colorButton, 6);
        colorButton.Click += OnColorSwatchClick;
        rowGrid.Children.Add(colorButton);

        var ownAxisCheck = new CheckBox();
        Grid.SetColumn(ownAxisCheck, 8);
        ownAxisCheck.Classes.Add("rowCheck");
        // IsChecked binds two-way by default, so clicking the box writes OwnAxis back to the row
        // as well as showing it.
        ownAxisCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("OwnAxis"));
        ToolTip.SetTip(ownAxisCheck, "Own axis -- detach from the shared per-unit axis");
        rowGrid.Children.Add(ownAxisCheck);

        var descriptionText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // The description sits in the star column, the only one that grows with the view, and it
        // is trimmed with an ellipsis when space runs short.
        Grid.SetColumn(descriptionText, 10);
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Comment"));
        BindResource(descriptionText, TextBlock.FontSizeProperty, "AppRowFontSizeSmall");
        BindResource(descriptionText, TextBlock.ForegroundProperty, "AppTextDimBrush");
        descriptionText.Bind(ToolTip.TipProperty, new Binding("Comment"));
        rowGrid.Children.Add(descriptionText);

        var rowBorder = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = rowGrid,
        };
        BindResource(rowBorder, Border.BorderBrushProperty, "AppBorderBrush");
        return rowBorder;
    }

    /// <summary>
    /// Binds the property to the resource looked up by key from the target control. The value
    /// updates whenever that resource or the control's place in the tree changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
