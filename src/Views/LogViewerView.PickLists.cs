/*
 * Builds, in code, the item templates for the log viewer's two pick lists. Each template makes a
 * flat, stretched button from one shared factory, hooks that list's click handler and binds the
 * button's Tag, so the clicked button carries its entry. The set list binds to the entry itself;
 * the colour list binds to an entry's Name and Brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views
{
    public partial class LogViewerView : UserControl
    {
        // item template of the set pick list: the item itself is both the label and the tag
        private IDataTemplate SetPickItemTemplate => new FuncDataTemplate<object>((_, _) =>
        {
            // Every item the list builds gets a fresh button with its own Click subscription.
            var item = NewPickItem(new Thickness(10, 3, 10, 3));
            item.Click += OnSetPickClick;
            // A Binding with no path binds to the DataContext itself, so Tag holds the whole
            // entry.
            item.Bind(Control.TagProperty, new Binding());
            var label = new TextBlock { FontSize = 10.5 };
            label.Bind(TextBlock.TextProperty, new Binding());
            item.Content = label;
            return item;
        });

        // item template of the colour pick list: a swatch and its name, the name as tag
        private IDataTemplate ColorPickItemTemplate => new FuncDataTemplate<object>((_, _) =>
        {
            var item = NewPickItem(new Thickness(6, 3, 6, 3));
            item.Click += OnColorPickClick;
            item.Bind(Control.TagProperty, new Binding("Name"));
            var swatch = new Border
            {
                Width = 13,
                Height = 13,
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1)
            };
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            // Following the resource observable keeps the swatch outline in step if AppBorderBrush
            // changes at run time.
            swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("AppBorderBrush"));
            var label = new TextBlock { FontSize = 10.5 };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            item.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { swatch, label }
            };
            return item;
        });

        private static Button NewPickItem(Thickness padding)
        {
            var item = new Button
            {
                Padding = padding,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            // Both lists share this class, so styles for colorPickItem apply to set items too.
            item.Classes.Add("colorPickItem");
            return item;
        }
    }

}
