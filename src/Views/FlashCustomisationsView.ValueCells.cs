/*
 * Builds the value cell and the parameter row template in code, leaving every binding to resolve
 * against the data context each control receives. A cell stacks a text editor, a toggle and a
 * read-only label, and the column's flags choose which one shows, while border classes mirror the
 * changed, edited and error state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views
{
    public partial class FlashCustomisationsView : UserControl
    {
        private static Control BuildValueCell()
        {
            var cell = new Border();
            cell.Classes.Add("cell");
            // Each class is added or removed as its bound flag changes, so styles keyed on these
            // names restyle the border.
            cell.BindClass("changed", new Binding("IsChanged"), null);
            cell.BindClass("edited", new Binding("IsEdited"), null);
            cell.BindClass("err", new Binding("HasError"), null);

            // With no rows or columns defined, all three children share one grid cell, and only
            // visibility separates them.
            var grid = new Grid();
            cell.Child = grid;

            var editor = new TextBox();
            editor.Bind(TextBox.TextProperty, new Binding("Text"));
            editor.Bind(Visual.IsVisibleProperty, new Binding("Column.IsText"));
            grid.Children.Add(editor);

            var toggle = new ToggleButton();
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("BoolValue"));
            toggle.Bind(ContentControl.ContentProperty, new Binding("DisplayText"));
            toggle.Bind(Visual.IsVisibleProperty, new Binding("Column.IsToggle"));
            grid.Children.Add(toggle);

            var label = new TextBlock
            {
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            label.Bind(Visual.IsVisibleProperty, new Binding("Column.IsReadOnly"));
            grid.Children.Add(label);

            return cell;
        }

        private static IDataTemplate BuildParamRowTemplate()
        {
            // The row argument is unused, and each row gets a fresh control tree whose bindings
            // resolve once the row becomes its data context.
            return new FuncDataTemplate<ParamRowVm>((row, _) => BuildParamRow());
        }
    }
}
