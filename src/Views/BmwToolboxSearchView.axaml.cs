/*
 * Code-behind for the BMW Toolbox search; it only loads the XAML, which binds everything.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class BmwToolboxSearchView : UserControl
{
    public BmwToolboxSearchView() => InitializeComponent();
}
