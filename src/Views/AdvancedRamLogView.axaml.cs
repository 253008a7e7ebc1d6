/*
 * Code-behind that connects input on the advanced logging screen to its view model. Pointer events
 * on the channel table's header and splitters sort, drag-resize and auto-fit columns. Button
 * handlers open pickers, dialogs and file operations and pass their results back to the view
 * model. Column widths live on the header grid: each row grid registers with the width sync when
 * it loads, and every resize ends with ApplyToAll so the rows follow the header. Handlers that
 * need the view model return early when DataContext is not an AdvancedRamLogViewModel.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace J2534RamLogger.Avalonia.Views;

// UserControl code-behind for AdvancedRamLogView. The recording layout
// (RecordingLayout) collapses or restores the activity pane depending on whether
// the view model is recording.
//
// Also hosts the column resizing for the channel list: ChannelGridInteractions
// helpers provide column-width sync, header double-click→sort and splitter
// drag / auto-fit. Column tags here are Name/Value/Unit/Trend/Min/Max.
public partial class AdvancedRamLogView : UserControl
{
    // Non-null after InitializeComponent.
    private readonly ChannelGridInteractions.ColumnWidthSync _colSync;
    /// <summary>
    /// Set on a single press of a splitter and cleared on release. A move outside a drag does
    /// nothing to it but still re-syncs the widths.
    /// </summary>
    private ChannelGridInteractions.ColumnDragHelper? _drag;
    /// <summary>
    /// The header and the splitters use separate trackers, so clicks on one are tracked apart from
    /// clicks on the other.
    /// </summary>
    private readonly ChannelGridInteractions.DoubleClickTracker _headerClicks =
        new ChannelGridInteractions.DoubleClickTracker();
    private readonly ChannelGridInteractions.DoubleClickTracker _splitterClicks =
        new ChannelGridInteractions.DoubleClickTracker();

    public AdvancedRamLogView()
    {
        InitializeComponent();
        // Named elements are non-null only after InitializeComponent() returns,
        // never before -- do not hoist this above the call.
        _colSync = new ChannelGridInteractions.ColumnWidthSync(HeaderGrid);
        ChannelList.ItemTemplate = VariableRowTemplate;
        DragDrop.SetAllowDrop(HeaderGrid, true);
        HeaderGrid.AddHandler(DragDrop.DropEvent, OnHeaderDrop);
        ActivityLog.ItemsPanel = LogItemsPanelTemplate;
        RecordingLayout.Wire(
            this, RootGrid, ActivitySplitter, ActivityPane,
            dc => dc is AdvancedRamLogViewModel vm && vm.IsRecording);
        // Re-runs on every DataContext change and passes the new context in.
        DataContextChanged += (_, _) => PackPickerHook.Wire(this, DataContext);
    }

    private void OnRowGridLoaded(object? sender, RoutedEventArgs e)
    {
        // Each row grid registers as it loads, so rows created after construction also pick up the
        // current widths.
        if (sender is Grid g) _colSync.Register(g);
    }

    // Sort only on a double-click on the column header; a single click is a no-op.
    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The column key comes from the control's Tag and is passed unchanged to SortByColumn.
        if (sender is not Control c || c.Tag is not string key) return;
        if (!_headerClicks.IsDoubleClick(c)) return;
        if (DataContext is AdvancedRamLogViewModel vm) vm.SortByColumn(key);
    }

    private void OnSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string key) return;
        // A second quick press on the same splitter auto-fits the column and starts no drag.
        if (_splitterClicks.IsDoubleClick(c)) { AutoFitColumn(key); return; }
        int i = ChannelGridInteractions.LeftColumnIndexFor(key);
        // A key with no left column index gives a negative result and is ignored, so no drag
        // begins.
        if (i < 0) return;
        // A new helper is created on each press, so no state carries over from an earlier drag.
        _drag = new ChannelGridInteractions.ColumnDragHelper(HeaderGrid);
        _drag.OnPressed(c, e, i);
    }
    private void OnSplitterPointerMoved(object? sender, PointerEventArgs e)
    {
        _drag?.OnMoved(e);
        // A live resize changes only the header grid's column widths; applying
        // to every registered row grid keeps them in lock-step.
        _colSync.ApplyToAll();
    }
    private void OnSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _drag?.OnReleased(e);
        _drag = null;
    }

    /// <summary>
    /// Each key maps to a fixed header column: Name 1, Value 3, Unit 5, Trend 7, Min 9, Max 11.
    /// Only Value, shown in a monospace font, measures as monospace. An unknown key changes no
    /// width but still re-syncs.
    /// </summary>
    private void AutoFitColumn(string key)
    {
        if (DataContext is not AdvancedRamLogViewModel vm) return;
        switch (key)
        {
            case "Name":
                ChannelGridInteractions.AutoFit(HeaderGrid, 1,
                    vm.ChannelRows.Select(v => v.Name), key, monospace: false);
                break;
            case "Value":
                ChannelGridInteractions.AutoFit(HeaderGrid, 3,
                    vm.ChannelRows.Select(v => v.Value), key, monospace: true);
                break;
            case "Unit":
                ChannelGridInteractions.AutoFit(HeaderGrid, 5,
                    vm.ChannelRows.Select(v => v.Unit), key, monospace: false);
                break;
            case "Trend":
                // No cell text to auto-fit: a fixed width.
                HeaderGrid.ColumnDefinitions[7].Width = new GridLength(130);
                break;
            case "Min":
                ChannelGridInteractions.AutoFit(HeaderGrid, 9,
                    vm.ChannelRows.Select(v => v.Min), key, monospace: false);
                break;
            case "Max":
                ChannelGridInteractions.AutoFit(HeaderGrid, 11,
                    vm.ChannelRows.Select(v => v.Max), key, monospace: false);
                break;
        }
        // Runs for every key, so the row grids match whatever the header now holds.
        _colSync.ApplyToAll();
    }

    private void OnOpenDashboardClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
            DashboardWindow.OpenFor(vm, "Advanced RAM Logging");
    }

    // Opens the channel picker (modal over the main window when there is one)
    // and applies the picked channels afterwards.
    private async void OnChannelsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm) return;
        // The main window exists only under the classic desktop lifetime; otherwise owner is null
        // and the picker opens without a modal owner.
        var owner = (global::Avalonia.Application.Current?.ApplicationLifetime
            as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var picker = vm.CreatePicker();
        var win = new ChannelPickerWindow { DataContext = picker };
        if (owner != null) await win.ShowDialog(owner); else win.Show();
        // After ShowDialog this runs once the window has closed; after Show it runs at once.
        vm.ApplyPickedChannels(picker);
    }

    private async void OnBrowseCsvFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm) return;
        var tl = TopLevel.GetTopLevel(this);
        if (tl?.StorageProvider == null) return;
        IReadOnlyList<IStorageFolder> picked;
        try
        {
            // Any exception from the folder picker ends the handler quietly and leaves CsvPath
            // unchanged.
            picked = await tl.StorageProvider.OpenFolderPickerRememberedAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Choose a folder to save recordings into",
                    AllowMultiple = false,
                });
        }
        catch
        {
            return;
        }
        if (picked.Count == 0) return;
        // A folder with no local path yields null or empty, and CsvPath is left as it was.
        var path = picked[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            vm.CsvPath = path;
    }

    // Open CFG: when config pack entries are available, open a picker listing
    // them, with the connected ECU's configs first. With no entries it falls
    // straight through to the OpenCfgAsync file dialog.
    private async void OnOpenCfgClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm) return;
        var candidates = await vm.CfgChoicesAsync();
        // With no pack candidates, OpenCfgDirect is passed as the callback for the file dialog's
        // result.
        if (candidates.Count == 0) { await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect); return; }
        // The wording depends on whether an ECU part number is known. A blank value gives the
        // generic prompt; otherwise the part number is quoted in the text.
        var subtitle = string.IsNullOrWhiteSpace(vm.EcuPartNumber)
            ? "Configs available to your licence. Connect first to sort this ECU's to the top."
            : "This ECU reported " + vm.EcuPartNumber + " -- its configs are listed first. Use \"Browse...\" for a .cfg from disk.";
        var picked = await PackPickerDialogView.ShowAsync(this, subtitle, candidates);
        // A null result means the dialog was dismissed, and no entry is opened.
        if (picked != null) await vm.OpenPackEntryAsync(picked);
    }

    private async void OnBrowseCfgClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
            await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect);
    }

    /// <summary>Save the shared activity log.</summary>
    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
        => await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(),
               "advanced_ram_log.txt");

    /// <summary>Email this log.</summary>
    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
        => await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(),
               "J2534RamLogger - Advanced RAM Logging log");

    /// <summary>Ctrl+C over selected log lines copies their text.</summary>
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        // Requires C with Control held. HasFlag also lets the shortcut through when other
        // modifiers are pressed alongside Control.
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (sender is not ListBox lb || lb.SelectedItems is not { Count: > 0 }) return;
        // Selected items are cast to LogEntry and joined with the platform newline; two selected
        // lines "a" and "b" become "a", newline, "b".
        var text = string.Join(Environment.NewLine,
            lb.SelectedItems.Cast<LogEntry>().Select(x => x.Text));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
        // The key is marked handled even when no clipboard is available.
        e.Handled = true;
    }
}
