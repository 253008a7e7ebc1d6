/*
 * The desktop "Custom ECU Flash" page; its Open button picks a local file for the view model, and it
 * hands the view model the MG1 customisations dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class SoftwareUpdateView : UserControl
{
    public SoftwareUpdateView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Mg1CustomisationsWindow.Wire(this, DataContext);
    }

    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SoftwareUpdateViewModel vm && await PickFlashFile(this) is { } path) vm.Open(path);
    }

    /// <summary>Asks for one local flash file; null when none is picked.</summary>
    internal static async Task<string?> PickFlashFile(Control owner)
    {
        var picked = await TopLevel.GetTopLevel(owner)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open flash file" });
        return await PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
    }
}
