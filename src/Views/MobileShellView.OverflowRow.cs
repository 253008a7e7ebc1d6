/*
 * Builds one tappable overflow-sheet row in code, with every bound value resolved against whatever
 * item becomes the row's data context. A button is the root, and a three-column grid inside it
 * holds an icon tile, a title-and-reason stack and a fixed chevron. IsAvailable drives both
 * whether the button can be clicked and whether the reason line shows, so an unavailable entry
 * reveals its reason and cannot be tapped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileShellView : UserControl
{
    // One row of the overflow sheet: icon tile, title + reason, chevron.
    private Control BuildOverflowItem()
    {
        var button = new Button
        {
            HorizontalAlignment        = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background                 = Brushes.Transparent,
            Padding                    = new Thickness(12, 11, 12, 11),
            CornerRadius               = new CornerRadius(12),
        };
        // An empty-path binding puts the whole data item in Tag, which lets the shared click
        // handler tell which entry was tapped.
        button.Bind(Control.TagProperty, new Binding());
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        // Listening for Direct and Bubble routing lets the handler receive the click raised on
        // this button itself.
        button.AddHandler(Button.ClickEvent, OnOverflowItemClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The Auto columns size to the icon tile and chevron, and the star column gives the rest
        // to the text, so long reasons wrap instead of pushing the chevron off the row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing     = 14,
        };
        button.Content = grid;

        var iconTile = new Border
        {
            Width        = 34,
            Height       = 34,
            CornerRadius = new CornerRadius(9),
        };
        Grid.SetColumn(iconTile, 0);
        // A dynamic resource lets the tile's background follow theme changes at run time.
        iconTile.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppSurfaceRaisedBrush"));
        grid.Children.Add(iconTile);

        var iconHost = new Panel();
        iconTile.Child = iconHost;

        var icon = new Path();
        icon.Classes.Add("tabIcon");
        icon.Classes.Add("sheetIcon");
        icon.Bind(Path.DataProperty, new Binding("TabIcon"));
        // The path and glyph test the same Icon value with opposite converters, so exactly one is
        // visible; a null Icon shows the Glyph text.
        icon.Bind(Visual.IsVisibleProperty, new Binding("TabIcon") { Converter = ObjectConverters.IsNotNull });
        iconHost.Children.Add(icon);

        var glyph = new TextBlock
        {
            FontSize            = 17,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        glyph.Bind(Visual.IsVisibleProperty, new Binding("TabIcon") { Converter = ObjectConverters.IsNull });
        iconHost.Children.Add(glyph);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var title = new TextBlock { FontSize = 15 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var reason = new TextBlock
        {
            FontSize     = 11,
            TextWrapping = TextWrapping.Wrap,
            Opacity      = 0.7,
        };
        reason.Bind(TextBlock.TextProperty, new Binding("UnavailableReason"));
        // The negated path shows the reason only when the button is also disabled.
        reason.Bind(Visual.IsVisibleProperty, new Binding("!IsAvailable"));
        texts.Children.Add(reason);

        var chevron = new Path { Data = Icons.ChevronRight };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("ico");
        chevron.Classes.Add("small");
        chevron.Classes.Add("dim");
        grid.Children.Add(chevron);

        return button;
    }
}
