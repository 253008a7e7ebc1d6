/*
 * Hosts the customisations panel in a resizable window centred on its owner, and ties the window's
 * lifetime to the view model's events.
 */
using Avalonia.Controls;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

// The flash customisations as their own dialog.
// Resizes like a window; opens at a size that suits this panel.
public sealed class FlashCustomisationsWindow : Window
{
    public FlashCustomisationsWindow(FlashCustomisationsViewModel vm)
    {
        Title = "Customise flash file";
        Width = 800;
        Height = 840;
        MinWidth = 480;
        MinHeight = 420;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var view = new FlashCustomisationsView(vm);
        view.UseWindowChrome();
        Content = view;

        // Close() raises Closed, so CancelIfOpen also runs after Finished, not only when the user
        // closes the window.
        vm.Finished += _ => Close();
        Closed += (_, _) => vm.CancelIfOpen();
    }
}
