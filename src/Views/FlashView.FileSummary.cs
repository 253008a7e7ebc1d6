/*
 * Builds the file summary panel of the flash view in code: a header row with the module badge,
 * file name and size, then lines for file details, offset, out-of-date notice and warnings. Every
 * value comes from a binding by property name, so the panel resolves them against whatever data
 * context it inherits. The method is static and keeps no state, so each call returns a fresh
 * control tree.
 */
namespace J2534RamLogger.Avalonia.Views;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Layout;
using global::Avalonia.Media;

public partial class FlashView : UserControl
{
    private static Control BuildFileSummary()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 4)
        };

        // Auto,*,Auto lets the badge and the size take only their own width, while the name gets
        // the remaining width and wraps inside it.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        panel.Children.Add(header);

        var badge = new Border();
        header.Children.Add(badge);
        Grid.SetColumn(badge, 0);
        badge.Classes.Add("moduleBadge");
        // The tcu style class is present only while Tcu binds to true, so styles can restyle the
        // badge for that case.
        badge.BindClass("tcu", new Binding("Tcu"), null);

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));

        var fileName = new TextBlock();
        header.Children.Add(fileName);
        Grid.SetColumn(fileName, 1);
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.FontSize = 13.5;
        fileName.FontWeight = FontWeight.SemiBold;
        fileName.TextWrapping = TextWrapping.Wrap;
        fileName.VerticalAlignment = VerticalAlignment.Center;

        var fileSize = new TextBlock();
        header.Children.Add(fileSize);
        Grid.SetColumn(fileSize, 2);
        // N0 adds group separators and drops decimals, so a bound 1572864 is shown as 1,536 KB.
        fileSize.Bind(TextBlock.TextProperty, new Binding("FileSizeBytes")
        {
            Converter = new FuncValueConverter<object?, object?>(v => v is null ? null : (object)(global::System.Convert.ToDouble(v, global::System.Globalization.CultureInfo.InvariantCulture) / 1024)),
            StringFormat = "{0:N0} KB"
        });
        fileSize.FontSize = 11.5;
        // A resource observable is used instead of a fixed brush, so the colour follows changes to
        // the resource or theme.
        fileSize.Bind(TextBlock.ForegroundProperty, fileSize.GetResourceObservable("AppTextDimBrush"));
        fileSize.VerticalAlignment = VerticalAlignment.Center;

        var fileMeta = new TextBlock();
        panel.Children.Add(fileMeta);
        fileMeta.Bind(TextBlock.TextProperty, new Binding("FileMetaText"));
        fileMeta.FontSize = 11.5;
        fileMeta.Bind(TextBlock.ForegroundProperty, fileMeta.GetResourceObservable("AppTextDimBrush"));

        var offset = new TextBlock();
        panel.Children.Add(offset);
        offset.Bind(TextBlock.TextProperty, new Binding("OffsetText"));
        offset.FontSize = 11.5;
        offset.Bind(TextBlock.ForegroundProperty, offset.GetResourceObservable("AppOkBrush"));
        offset.TextWrapping = TextWrapping.Wrap;
        // This line is hidden whenever OffsetText is null or empty, and the stale and warnings
        // lines follow the same rule.
        offset.Bind(Visual.IsVisibleProperty, new Binding("OffsetText") { Converter = StringConverters.IsNotNullOrEmpty });

        var stale = new TextBlock();
        panel.Children.Add(stale);
        stale.Bind(TextBlock.TextProperty, new Binding("StaleText"));
        stale.FontSize = 11.5;
        stale.Bind(TextBlock.ForegroundProperty, stale.GetResourceObservable("AppWarnBrush"));
        stale.TextWrapping = TextWrapping.Wrap;
        stale.Bind(Visual.IsVisibleProperty, new Binding("StaleText") { Converter = StringConverters.IsNotNullOrEmpty });

        var warnings = new TextBlock();
        panel.Children.Add(warnings);
        warnings.Bind(TextBlock.TextProperty, new Binding("WarningsText"));
        warnings.FontSize = 11.5;
        warnings.TextWrapping = TextWrapping.Wrap;
        // The warnings line gets no brush of its own, so it keeps the inherited foreground.
        warnings.Bind(Visual.IsVisibleProperty, new Binding("WarningsText") { Converter = StringConverters.IsNotNullOrEmpty });

        return panel;
    }
}
