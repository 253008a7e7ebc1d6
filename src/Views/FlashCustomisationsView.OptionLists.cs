/*
 * Builds the controls for the option lists: wrapping panels of seg and chip buttons whose content,
 * command, tooltip and accent highlight are bound to each item, and horizontal rows that pair a
 * right-aligned dim label with a list of address-map cells. Each builder returns a new control.
 * BuildMapGridRow passes its service provider on to its panel and cell builders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    private partial class CardBuilders
    {
        public static object BuildOperationsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildOperationButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("seg");
            // The accent class is added while Accent is true and removed when it turns false, so
            // the highlight follows the bound item.
            button.BindClass("accent", new Binding("Accent"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Tile"));
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            // Gaps of 6 on the right and bottom space the buttons along a line and between wrapped
            // lines.
            button.Margin = new Thickness(0, 0, 6, 6);
            return button;
        }

        public static object BuildMapPresetsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildMapPresetChip(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("chip");
            button.BindClass("accent", new Binding("Accent"), null);
            button.Bind(ContentControl.ContentProperty, new Binding("Tile"));
            button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
            button.Margin = new Thickness(0, 0, 6, 6);
            return button;
        }

        public static object BuildColumnLabelsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Orientation is set at style priority, so a local value can still override it.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Style);
            return panel;
        }

        public static object BuildColumnLabel(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // A binding with no path shows the data context itself, so each item's own value
            // becomes the text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.Width = 62;
            textBlock.Margin = new Thickness(0, 0, 2, 0);
            textBlock.TextAlignment = TextAlignment.Center;
            textBlock.Classes.Add("dim");
            textBlock.FontSize = 10.5;
            return textBlock;
        }

        public static object BuildMapGridRow(IServiceProvider serviceProvider)
        {
            var row = new StackPanel();
            row.Orientation = Orientation.Horizontal;

            var label = new TextBlock();
            row.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("EmulatorLine"));
            // Width comes from EmulatorLineWidth, so rows that share a value start their cells at
            // the same horizontal position.
            label.Bind(Layoutable.WidthProperty, new Binding("EmulatorLineWidth"));
            label.Classes.Add("dim");
            label.FontSize = 10.5;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextAlignment = TextAlignment.Right;
            label.Padding = new Thickness(0, 0, 6, 0);

            var cells = new ItemsControl();
            row.Children.Add(cells);
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("AddressMap"));
            // Each row gets its own horizontal panel from BuildMapCellsPanel and one control from BuildMapCell
            // for each MapCellVm.
            cells.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildMapCellsPanel(serviceProvider));
            cells.ItemTemplate = new FuncDataTemplate<MapCellVm>((_, _) => (Control)BuildMapCell(serviceProvider));
            return row;
        }

        public static object BuildMapCellsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Style);
            return panel;
        }
    }
}
