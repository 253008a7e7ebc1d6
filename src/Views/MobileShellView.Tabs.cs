/*
 * Builds the mobile shell's tab buttons in code and sends their clicks to the shell view model.
 * Each button binds to its own data context: the Tag takes that context whole, while the icon,
 * glyph, title and enabled state read its properties. A click goes to OnPrimaryTabClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileShellView : UserControl
{
    private Button BuildPrimaryTabButton()
    {
        var button = new Button
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 6, 0, 4),
            CornerRadius = new CornerRadius(0)
        };
        // An empty Binding yields the data context itself rather than one of its properties, so
        // the button's whole context becomes its Tag.
        button.Bind(TagProperty, new Binding());
        button.AddHandler(Button.ClickEvent, OnPrimaryTabClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        button.Bind(IsEnabledProperty, new Binding("IsAvailable"));

        var stack = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        button.Content = stack;

        var icon = new ShapePath
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        icon.Bind(ShapePath.DataProperty, new Binding("TabIcon"));
        icon.Classes.Add("tabIcon");
        // Icon and glyph both key off IconData: null hides the path and shows the glyph, any other
        // value the reverse, so exactly one appears.
        icon.Bind(IsVisibleProperty, new Binding("TabIcon") { Converter = ObjectConverters.IsNotNull });
        stack.Children.Add(icon);

        var glyph = new TextBlock
        {
            FontSize = 19,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        glyph.Bind(IsVisibleProperty, new Binding("TabIcon") { Converter = ObjectConverters.IsNull });
        stack.Children.Add(glyph);

        var title = new TextBlock
        {
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        // Long titles stay on one line and end in an ellipsis.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("tabTitle");
        stack.Children.Add(title);

        return button;
    }
}
