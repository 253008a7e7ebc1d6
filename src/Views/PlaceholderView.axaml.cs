/*
 * Loads the placeholder markup, whose bindings read PlaceholderViewModel.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
