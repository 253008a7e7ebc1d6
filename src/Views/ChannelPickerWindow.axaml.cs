/*
 * Code-behind for the channel picker dialog. Each button handler opens a platform file picker,
 * turns the chosen file into a local path and passes it to the view model to import, load or save.
 * The view model's RequestClose event closes the window. Handlers read the view model from
 * DataContext on every click, so they do nothing unless it is a ChannelPickerViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class ChannelPickerWindow : Window
{
    public ChannelPickerWindow()
    {
        InitializeComponent();
        // The close hook is attached when the view model arrives, not at construction, since
        // DataContext may be assigned after the window is built.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ChannelPickerViewModel vm)
                vm.RequestClose += Close;
        };
    }

    private ChannelPickerViewModel? Vm => DataContext as ChannelPickerViewModel;

    /// <summary>
    /// Every picker lists AllFileType after this type, so files with other extensions can still be
    /// chosen.
    /// </summary>
    private static readonly FilePickerFileType MasterFileType = new("ECU master / ASAM def (.ecu, .a2l)")
    {
        Patterns = ["*.ecu", "*.a2l"],
    };

    private static readonly FilePickerFileType CfgFileType = new("Selection (.cfg)")
    {
        Patterns = ["*.cfg"],
    };

    private static readonly FilePickerFileType AllFileType = new("All files") { Patterns = ["*"] };

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var storage = StorageProvider;
        var picked = await storage.OpenFilePickerRememberedAsync(new FilePickerOpenOptions
        {
            Title = "Import .ecu/.a2l",
            AllowMultiple = false,
            FileTypeFilter = [MasterFileType, AllFileType],
        });
        // Only one file can be picked, so only the first entry matters. A null path means nothing
        // usable was chosen, and the view model is left untouched.
        var path = await PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
        if (path != null)
            Vm?.ImportMaster(path);
    }

    private async void OnLoadCfgClick(object? sender, RoutedEventArgs e)
    {
        var storage = StorageProvider;
        var picked = await storage.OpenFilePickerRememberedAsync(new FilePickerOpenOptions
        {
            Title = "Load .cfg",
            AllowMultiple = false,
            FileTypeFilter = [CfgFileType, AllFileType],
        });
        var path = await PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
        if (path != null)
            Vm?.LoadCfg(path);
    }

    // "Save" writes straight to the associated .cfg. When there's no path yet,
    // it falls through to Save As.
    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (Vm == null)
            return;
        if (Vm.EditingCfgPath == null)
            OnSaveAsClick(sender, e);
        else
            Vm.SaveCurrent();
    }

    private async void OnSaveAsClick(object? sender, RoutedEventArgs e)
    {
        if (Vm == null)
            return;
        var storage = StorageProvider;
        var file = await storage.SaveFilePickerRememberedAsync(new FilePickerSaveOptions
        {
            Title = "Save channel selection",
            SuggestedFileName = Vm.EditingCfgPath != null
                ? System.IO.Path.GetFileName(Vm.EditingCfgPath)
                : "selection.cfg",
            DefaultExtension = "cfg",
            FileTypeChoices = [CfgFileType, AllFileType],
        });
        // A cancelled dialog gives a null file, and a file with no local path gives null too, so
        // SaveAs runs only for a real file-system path.
        var path = file?.TryGetLocalPath();
        if (path != null)
            Vm.SaveAs(path);
    }
}
