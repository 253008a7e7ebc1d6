/*
 * Code-behind for the sizer screen; its constructor only loads the paired XAML, whose bindings
 * draw every value from the DataContext.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Reports per-family file counts + sizes of every ECU flash image in the bundled catalog (or, optionally,
/// really mounted from a psdzdata folder).
/// </summary>
public partial class PsdzdataFamilySizerView : UserControl
{
    public PsdzdataFamilySizerView()
    {
        // Builds the XAML-defined visual tree; without this call the control would show nothing.
        InitializeComponent();
    }
}
