/*
 * Code-behind for the appearance page whose only work is two click handlers. Both read the view
 * model from DataContext and hand results to it, so a click does nothing unless an
 * AppearanceViewModel is bound.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// "Appearance" nav tab -- theme, density, text size, accent colour scheme,
/// default log folder, licence key. Interactive handlers here are Browse for the
/// default log folder (<see cref="OnBrowseLogFolderClick"/>) and the confirmed
/// Remove Key flow (<see cref="OnRemoveKeyClick"/>). Everything else binds
/// directly to <c>AppearanceViewModel</c>.
/// </summary>
public partial class AppearanceView : UserControl
{
    public AppearanceView()
    {
        InitializeComponent();
    }

    private async void OnRemoveKeyClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.AppearanceViewModel vm) return;

        bool confirm = await ConfirmDialogView.ShowAsync(this,
            "Remove the licence key?",
            "This forgets the key and the cached licence on this machine. The app " +
            "keeps running until you close it, then asks for a key on the next " +
            "start. The seat stays with the key on the server, so you can enter the " +
            "same key again at any time.",
            okText: "Remove key",
            cancelText: "Cancel");
        // Any result other than true leaves the key alone, so RemoveKeyConfirmed runs only after
        // explicit confirmation.
        if (!confirm) return;
        vm.RemoveKeyConfirmed();
    }

    private async void OnBrowseLogFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.AppearanceViewModel vm) return;

        // StorageProvider is surfaced by Avalonia.Desktop's lifetime; guard for the off chance.
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is null) return;

        System.Collections.Generic.IReadOnlyList<IStorageFolder> picked;
        try
        {
            // AllowMultiple is false, so picked holds at most one folder.
            picked = await StoragePickerMemory.OpenFolderPickerRememberedAsync(top.StorageProvider, new FolderPickerOpenOptions
            {
                Title = "Choose a default log folder",
                AllowMultiple = false,
            }, null);
        }
        catch
        {
            // Picker failures are swallowed because this handler is async void, where an escaping
            // exception would reach the UI thread.
            return;
        }

        // An empty list means the picker was dismissed.
        if (picked.Count == 0) return;
        string? path = picked[0].TryGetLocalPath();
        // TryGetLocalPath can yield null for non-filesystem folders, so the previous
        // DefaultLogFolder survives unless a non-empty path came back.
        if (!string.IsNullOrEmpty(path)) vm.DefaultLogFolder = path;
    }
}
