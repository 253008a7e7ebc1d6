/*
 * Code-behind that loads the panel's markup and can bind the panel to a given view model.
 */
using Avalonia.Controls;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    /// <summary>
    /// Leaves DataContext unset, so bindings resolve only once a view model is assigned.
    /// </summary>
    public FlashCustomisationsView()
    {
        InitializeComponent();
    }

    public FlashCustomisationsView(FlashCustomisationsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
