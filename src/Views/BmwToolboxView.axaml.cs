/*
 * Code-behind for the BMW Toolbox page; it only loads the XAML, which binds everything.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class BmwToolboxView : UserControl
{
    public BmwToolboxView() => InitializeComponent();
}
