/*
 * Code-behind for a channel table view that turns pointer input on the header and column splitters
 * into sorting, drag-resizing and auto-fit. It also opens dialogs for channel sets and the
 * recording folder, opens the dashboard, and saves, emails or copies the activity log. HeaderGrid
 * holds the reference column widths, and every row grid registers with the shared width sync so
 * that ApplyToAll can push header widths to all rows. Handlers that need the view model first
 * check that the DataContext is a BasicLoggingViewModel and otherwise quietly do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class BasicLoggingView : UserControl
{
    // Shared column-width helpers.
    private readonly ChannelGridInteractions.ColumnWidthSync _colSync;
    /// <summary>
    /// Headers and splitters each get their own tracker instance.
    /// </summary>
    private readonly ChannelGridInteractions.DoubleClickTracker _headerClicks = new();
    private readonly ChannelGridInteractions.DoubleClickTracker _splitterClicks = new();
    /// <summary>
    /// Set only from a splitter press that starts a drag until that pointer's release; otherwise
    /// null.
    /// </summary>
    private ChannelGridInteractions.ColumnDragHelper? _drag;

    public BasicLoggingView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which is what assigns HeaderGrid.
        _colSync = new ChannelGridInteractions.ColumnWidthSync(HeaderGrid);

        // The predicate is true only while a BasicLoggingViewModel DataContext reports
        // IsRecording; any other DataContext yields false.
        RecordingLayout.Wire(this, RootGrid, ActivitySplitter, ActivityPane,
            dc => dc is BasicLoggingViewModel bvm && bvm.IsRecording);
    }

    // Column-width sync: every channel row's grid is registered with this
    // view's shared column-width sync.
    private void OnRowGridLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Grid g)
        {
            _colSync.Register(g);
        }
    }

    // Double-clicking a column header sorts by that column; a single click does nothing.
    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string key)
        {
            return;
        }

        // The key comes straight from the control's Tag, so the header markup decides which column
        // is sorted.
        if (_headerClicks.IsDoubleClick(c) && DataContext is BasicLoggingViewModel vm)
        {
            vm.SortByColumn(key);
        }
    }

    // Column-resize splitters: drag to resize, double-click to auto-fit the
    // column to this view's own wider content.
    private void OnSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not string key)
        {
            return;
        }

        // Returns after auto-fitting, so a double-click never also starts a drag.
        if (_splitterClicks.IsDoubleClick(c))
        {
            AutoFitColumn(key);
            return;
        }

        // A negative index means the key has no resizable column, and the press is ignored.
        int leftIndex = ChannelGridInteractions.LeftColumnIndexFor(key);
        if (leftIndex < 0)
        {
            return;
        }

        // Each press builds a fresh helper bound to HeaderGrid, so only the header's widths change
        // during a drag.
        _drag = new ChannelGridInteractions.ColumnDragHelper(HeaderGrid);
        _drag.OnPressed(c, e, leftIndex);
    }

    private void OnSplitterPointerMoved(object? sender, PointerEventArgs e)
    {
        _drag?.OnMoved(e);
        // Runs on every move, even with no active drag, copying the header's current widths to
        // every registered row.
        _colSync.ApplyToAll();
    }

    private void OnSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _drag?.OnReleased(e);
        _drag = null;
    }

    // Widens (or shrinks) one column to exactly fit this view's own wider rows.
    private void AutoFitColumn(string key)
    {
        if (DataContext is not BasicLoggingViewModel vm)
        {
            return;
        }

        // Each key maps to a fixed HeaderGrid column index. Trend is set to a fixed 130 rather
        // than measured, and an unknown key changes nothing before the widths are re-applied.
        switch (key)
        {
            case "Name":
                ChannelGridInteractions.AutoFit(HeaderGrid, 1, vm.ChannelRows.Select(v => v.Name), "Name");
                break;
            case "Value":
                ChannelGridInteractions.AutoFit(HeaderGrid, 3, vm.ChannelRows.Select(v => v.Value), "Value", monospace: true);
                break;
            case "Unit":
                ChannelGridInteractions.AutoFit(HeaderGrid, 5, vm.ChannelRows.Select(v => v.Unit), "Unit");
                break;
            case "Trend":
                HeaderGrid.ColumnDefinitions[7].Width = new GridLength(130);
                break;
            case "Min":
                ChannelGridInteractions.AutoFit(HeaderGrid, 9, vm.ChannelRows.Select(v => v.Min), "Min");
                break;
            case "Max":
                ChannelGridInteractions.AutoFit(HeaderGrid, 11, vm.ChannelRows.Select(v => v.Max), "Max");
                break;
        }

        _colSync.ApplyToAll();
    }

    private async void OnOpenCfgClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BasicLoggingViewModel vm)
        {
            return;
        }

        // A null library means there is nothing to show. Channels change only when the dialog
        // returns true, so cancelling leaves them as they were.
        var lib = vm.CreateChannelLibrary(editor: true);
        if (lib == null)
        {
            return;
        }

        if (await ChannelLibraryView.ShowAsync(this, lib))
        {
            vm.ApplyChannelLibrary(lib);
        }
    }

    private async void OnChannelsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BasicLoggingViewModel vm)
        {
            return;
        }

        var lib = vm.CreateChannelLibrary(editor: false);
        if (lib == null)
        {
            return;
        }

        if (await ChannelLibraryView.ShowAsync(this, lib))
        {
            vm.ApplyChannelLibrary(lib);
        }
    }

    private async void OnBrowseCsvFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BasicLoggingViewModel vm)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider == null)
        {
            return;
        }

        IReadOnlyList<IStorageFolder> folders;
        try
        {
            // Any picker exception is swallowed, leaving CsvPath unchanged.
            folders = await topLevel.StorageProvider.OpenFolderPickerRememberedAsync(new FolderPickerOpenOptions { Title = "Choose a folder to save recordings into", AllowMultiple = false });
        }
        catch
        {
            return;
        }

        if (folders.Count == 0)
        {
            return;
        }

        // Folders without a local path give null or empty, and CsvPath is then left as it was.
        string? chosen = folders[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(chosen))
        {
            vm.CsvPath = chosen;
        }
    }

    private void OnOpenDashboardClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BasicLoggingViewModel vm)
        {
            DashboardWindow.OpenFor(vm, "Basic Logging");
        }
    }

    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        // Saves every line of the shared application log, not just this view's entries, with
        // basic_log.txt as the file name.
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "basic_log.txt");
    }

    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - Basic Logging log");
    }

    // Ctrl+C copies the selected activity-log entries.
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag accepts extra modifiers, so Ctrl+Shift+C also copies.
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        if (sender is not ListBox lb || lb.SelectedItems is not { Count: > 0 } sel)
        {
            return;
        }

        // Entries are joined by the platform newline, in the order the selection returns them.
        string text = string.Join(Environment.NewLine, sel.Cast<LogEntry>().Select(x => x.Text));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(text);
        }

        // Marked handled whenever a non-empty selection was found, even if no clipboard was
        // available.
        e.Handled = true;
    }
}
