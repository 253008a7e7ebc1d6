/*
 * Builds output lines as wrapped monospace text
 * blocks bound to an item's Text, with the "good" and "bad" style classes switched by the item's
 * IsGood and IsBad flags so that styles can colour them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views
{
    /// <summary>Output for in-place flashing — good/bad line coloring.</summary>
    public partial class FlashView : UserControl
    {
        /// <summary>One output line: monospace, wrapped, classed "good" or "bad" from its item.</summary>
        private static Control BuildOutputLine()
        {
            var line = new TextBlock
            {
                FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
            };
            line.Bind(TextBlock.TextProperty, new Binding("Text"));
            // Each class is present only while its bound flag is true, so an item with both flags
            // set gets both classes.
            line.BindClass("good", new Binding("IsGood"), null);
            line.BindClass("bad", new Binding("IsBad"), null);
            return line;
        }
    }
}
