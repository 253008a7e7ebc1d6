/*
 * Code-behind for the phone log viewer that turns taps into calls on the LogViewerViewModel held
 * in DataContext. Both load paths, the recordings sheet and the system picker, end in LoadFile
 * with a path. Picker failures go to InfoText. Chart opens a sheet over the same view model, while
 * the set chip and Clear plotted edit channel rows directly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using System.Linq;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// The Logs tab on a phone: open a recording, chart it, filter the channel list and assign
/// channels to plot sets. Every action maps straight onto the shared
/// <see cref="LogViewerViewModel"/>.
/// </summary>
public partial class MobileLogViewerView : UserControl
{
    /// <summary>
    /// Listed ahead of AllFileType, which lets a file with any other extension be chosen.
    /// </summary>
    private static readonly FilePickerFileType LogFileType = new("Datalog (CSV / MDF)")
    {
        Patterns = ["*.csv", "*.mdf", "*.dat"],
    };

    private static readonly FilePickerFileType AllFileType = new("All files") { Patterns = ["*"] };

    public MobileLogViewerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read afresh on each access; null when DataContext holds no LogViewerViewModel, and every
    /// handler then returns without acting.
    /// </summary>
    private LogViewerViewModel? Vm => DataContext as LogViewerViewModel;

    /// <summary>Recordings… → the recordings sheet, which lists the sessions recorded on this
    /// device and loads the one you pick.</summary>
    private async void OnRecentClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        // A null or empty stored value is replaced by a generic line before being passed to the
        // sheet.
        var fallback = LogPathService.Load();
        var path = await RecentLogsSheetView.ShowAsync(this, vm,
            string.IsNullOrEmpty(fallback) ? "Logs recorded on this device." : fallback);
        // Only a non-null path is loaded; otherwise the current recording stays.
        if (path is not null) vm.LoadFile(path);
    }

    /// <summary>The Browse… button: the native document picker for a datalog anywhere on the
    /// phone.</summary>
    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top level or storage provider there is no picker to show, so the tap is
        // ignored.
        if (topLevel?.StorageProvider is not { } storage) return;

        try
        {
            // FirstOrDefault yields null when no file comes back.
            var file = (await storage.OpenFilePickerRememberedAsync(
                new FilePickerOpenOptions
                {
                    Title = "Open a recorded datalog",
                    AllowMultiple = false,
                    FileTypeFilter = [LogFileType, AllFileType],
                })).FirstOrDefault();
            // The picker hands back a storage item; materialize it to a local file we can read.
            var localPath = await PickedFile.ToLocalPathAsync(file);
            if (localPath is not null) vm.LoadFile(localPath);
        }
        catch (Exception ex)
        {
            // Catching here keeps picker or copy failures from escaping an async void handler and
            // shows them in the file panel's info line.
            vm.InfoText = $"Couldn't open the file picker: {ex.Message}";
        }
    }

    /// <summary>"Chart" — opens the chart sheet for the loaded recording.</summary>
    private async void OnChartClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is not null) await LogChartSheetView.ShowAsync(this, vm);
    }

    /// <summary>Tapping a row's set chip cycles that channel through the available plot sets.</summary>
    private void OnSetChipClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        // The chip's Tag is bound to its row, so the match finds the tapped channel; SetCount
        // tells CycleSet how many sets exist.
        if (sender is Button { Tag: ChannelAssignmentRow row })
            row.CycleSet(vm.SetCount);
    }

    /// <summary>Clear plotted: takes every channel off the plot (set 0).</summary>
    private void OnClearPlottedClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        foreach (var row in vm.Rows) row.Set = 0;
    }
}
