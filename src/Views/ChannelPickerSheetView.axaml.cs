/*
 * Hosts the channel picker's sheet and turns its buttons into file-picker dialogs and calls on
 * ChannelPickerViewModel. Most editing goes through bindings in the markup. This code handles the
 * buttons that need storage dialogs or the preset list, each of which ends in a single view-model
 * call. ShowAsync creates the view with a fresh TaskCompletionSource, presents it as an overlay,
 * and waits until the view-model raises RequestClose. Failures from the pickers or from saving are
 * shown in StatusText instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Overlay sheet over the main window for the A2L/ECU master channel picker.
/// </summary>
public partial class ChannelPickerSheetView : UserControl
{
    /// <summary>
    /// Set only by ShowAsync and completed by its RequestClose handler, which is what ends that
    /// await.
    /// </summary>
    private TaskCompletionSource<bool>? _done;

    /// <summary>
    /// Every picker also offers AllFileType, so a file with another extension can still be chosen.
    /// </summary>
    private static readonly FilePickerFileType MasterFileType = new("ECU master / ASAM def (.ecu, .a2l)")
    {
        Patterns = new[] { "*.ecu", "*.a2l" }
    };

    private static readonly FilePickerFileType CfgFileType = new("Selection (.cfg)")
    {
        Patterns = new[] { "*.cfg" }
    };

    private static readonly FilePickerFileType AllFileType = new("All files")
    {
        Patterns = new[] { "*" }
    };

    public ChannelPickerSheetView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, in which case every handler below does
    /// nothing.
    /// </summary>
    private ChannelPickerViewModel? Vm => DataContext as ChannelPickerViewModel;

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        var path = await PickOpen("Import .ecu/.a2l", MasterFileType);
        if (path != null) Vm?.ImportMaster(path);
    }

    private async void OnPresetsClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;

        var (brand, builtins, focused, fitAware) = LoggerPackService.LabelContext;
        // Only pack entries whose Kind is exactly "cfg" are offered here.
        var all = LoggerPackService.All().Where(x => x.Kind == "cfg");

        // Fit against the brand that is currently loaded: channel names differ between brands.
        var cfgs = fitAware
           ? LoggerPackService.Sectioned(all.Where(LoggerPackService.CompatibleWithCurrentBrand),
                                         brand, builtins, focused, true)
           : all.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase).ToList();
        // Without fit awareness, every entry is marked PartOnly.
        if (!fitAware)
            foreach (var e2 in cfgs) e2.Fit = PackFit.PartOnly;
        // An empty list is reported in the status line, and no dialog is shown.
        if (cfgs.Count == 0)
        {
            vm.StatusText = "No ready-made configs are available on this build.";
            return;
        }

        var chosen = await PackPickerDialogView.ShowAsync(this,
            "Pick one to edit — its master .ecu loads with the config's channels already ticked.", cfgs);
        if (chosen == null) return;
        vm.StatusText = $"Unpacking {chosen.Title}…";
        // Materialise runs on the thread pool and reports progress through StatusText. A null path
        // means nothing is loaded.
        var path = await Task.Run(() => LoggerPackService.Materialise(chosen,
            m => Dispatcher.UIThread.Post(() => vm.StatusText = m)));
        if (path != null) vm.LoadCfg(path);
    }

    private async void OnLoadCfgClick(object? sender, RoutedEventArgs e)
    {
        var path = await PickOpen("Load .cfg", CfgFileType);
        if (path != null) Vm?.LoadCfg(path);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        if (vm.EditingCfgPath == null)
        {
            // Never opened from a .cfg: there is no path to save to. Fall through to the
            // save-dialog flow rather than writing somewhere invented.
            OnSaveAsClick(sender, e);
            return;
        }
        vm.SaveCurrent();
    }

    private async void OnSaveAsClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        // Without a storage provider the click does nothing, and no status is set.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return;
        try
        {
            var file = await sp.SaveFilePickerRememberedAsync(new FilePickerSaveOptions
            {
                Title = "Save channel selection",
                SuggestedFileName = vm.EditingCfgPath is { } n ? Path.GetFileName(n) : "selection.cfg",
                DefaultExtension = "cfg",
                FileTypeChoices = new List<FilePickerFileType> { CfgFileType, AllFileType }
            });
            // A picked item with no local path, or a cancelled dialog, saves nothing.
            var path = file?.TryGetLocalPath();
            if (path != null) vm.SaveAs(path);
        }
        catch (Exception ex)
        {
            vm.StatusText = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Picks one file and returns a real local path to its bytes.
    /// </summary>
    private async Task<string?> PickOpen(string title, FilePickerFileType type)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return null;
        try
        {
            var files = await sp.OpenFilePickerRememberedAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType> { type, AllFileType }
            });
            // FirstOrDefault gives null when the dialog is cancelled.
            return await PickedFile.ToLocalPathAsync(files.FirstOrDefault());
        }
        catch (Exception ex)
        {
            // Vm is read again here and may be null, so the error is then dropped.
            if (Vm != null) Vm.StatusText = $"Couldn't open the file picker: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Present as an app-level overlay sheet. Awaits until the view-model requests close
    /// (<see cref="ChannelPickerViewModel.RequestClose"/>).
    /// </summary>
    public static async Task ShowAsync(Visual owner, ChannelPickerViewModel vm)
    {
        // Without an overlay layer the method returns at once, and the view-model is never shown.
        if (OverlayLayer.GetOverlayLayer(owner) == null) return;

        var view = new ChannelPickerSheetView
        {
            DataContext = vm,
            _done = new TaskCompletionSource<bool>()
        };

        // The handler is attached before the sheet is presented, and the finally block always
        // detaches it and disposes the sheet. This holds even if presenting or awaiting throws, so
        // the view-model keeps no reference to a closed view.
        vm.RequestClose += OnRequestClose;
        var _sheet = OverlaySheet.Present(owner, view);
        try
        {
            await view._done.Task;
        }
        finally
        {
            vm.RequestClose -= OnRequestClose;
            _sheet?.Dispose();
        }

        void OnRequestClose()
        {
            // TrySetResult makes a repeated RequestClose harmless after the first one.
            view._done?.TrySetResult(true);
        }
    }
}
