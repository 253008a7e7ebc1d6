/*
 * Builds a selectable, wrapping monospace text block that shows ProcessingStatus and gets the
 * "good" or "bad" style class from LastHeuristicPassed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public partial class AdvancedRamLogView : UserControl
{
    private partial class ProcessingStatusBuilder
    {
        public static object BuildProcessingStatusText(global::System.IServiceProvider _)
        {
            var obj = new SelectableTextBlock();
            {
                ((global::System.ComponentModel.ISupportInitialize)(obj)).BeginInit();
                obj.Bind(TextBlock.TextProperty, new Binding("ProcessingStatus"));
                obj.BindClass("good", new Binding("LastHeuristicPassed"), null);
                // The leading "!" negates the bound value, so only one of the two classes is set
                // at a time.
                obj.BindClass("bad", new Binding("!LastHeuristicPassed"), null);
                // The comma-separated names are tried in order as fallbacks.
                obj.FontFamily = new FontFamily("Cascadia Code,Consolas,monospace");
                obj.FontSize = 12;
                obj.TextWrapping = TextWrapping.Wrap;
                ((global::System.ComponentModel.ISupportInitialize)(obj)).EndInit();
            }
            return obj;
        }
    }
}
