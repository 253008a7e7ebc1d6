/*
 * Builds per-line text blocks whose text and good/bad style classes
 * bind to the line's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public partial class BasicLoggingView : UserControl
{
    private static SelectableTextBlock BuildLineTextBlock()
    {
        var line = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
            FontSize = 12d,
            TextWrapping = TextWrapping.Wrap
        };

        line.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        // Each class toggles with its own flag, so a line flagged both ways carries both classes.
        line.BindClass("good", new Binding("IsGood"), null);
        line.BindClass("bad", new Binding("IsBad"), null);

        return line;
    }
}
