/*
 * Connects the log viewer's controls to its view model and to the strip chart. The constructor
 * wires drag-and-drop, the chart's trim, jump and status events, and, once a view model is bound,
 * the pair of scale delegates. Grid handlers keep the header and the row grids in step: a splitter
 * press starts a drag or, on double-click, auto-fits, and every pointer move re-applies the header
 * widths to all registered rows. The colour and set flyouts record the button that opened them so
 * a later pick lands on that row. The file actions open Avalonia storage pickers, pass a local
 * path to the view model and report any exception through its InfoText.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views.MapAnalysis;

namespace J2534RamLogger.Avalonia.Views;

// Code-behind for the Log Viewer view.
public partial class LogViewerView : UserControl
{
    /// <summary>
    /// Key under which Load and Compare remember and reuse their last folder; Export starts from
    /// StartFolderAsync instead, and the template pickers suggest no start folder at all.
    /// </summary>
    private const string FolderScope = LogDrop.FolderScope;

    /// <summary>
    /// Offered, together with AllFileType, by both the Load and the Compare pickers.
    /// </summary>
    private static readonly FilePickerFileType LogFileType = new("Datalog (CSV / MDF)")
    {
        Patterns = new[] { "*.csv", "*.mdf", "*.dat" },
    };

    private static readonly FilePickerFileType CsvFileType = new("CSV datalog")
    {
        Patterns = new[] { "*.csv" },
    };

    private static readonly FilePickerFileType TplFileType = new("Graph template (.gtpl)")
    {
        Patterns = new[] { "*.gtpl" },
    };

    private static readonly FilePickerFileType AllFileType = new("All files")
    {
        Patterns = new[] { "*" },
    };

    // Start the file picker in the last folder this screen used,
    // falling back to the logging folder.
    private static async Task<IStorageFolder?> OpenStartAsync(TopLevel top)
        => await LastOpenFolderService.SuggestedStartAsync(top, FolderScope)
           ?? await StartFolderAsync(top);

    public LogViewerView()
    {
        InitializeComponent();

        // HeaderGrid is a named control that is only set once InitializeComponent has run, so this
        // has to come after it.
        _colSync = new ChannelGridInteractions.ColumnWidthSync(HeaderGrid);
        RowList.ItemTemplate = new FuncDataTemplate<ChannelAssignmentRow>((_, _) => BuildChannelRow());

        // Log files can be dropped straight onto the view.
        AddHandler(DragDrop.DragOverEvent, OnViewDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnViewDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The strip chart's right-click menu, wired once for the view's life.
        Chart.EnableContextMenu();
        // Vm is read each time an event fires, so the events reach whichever view model is bound
        // at that moment and are dropped when none is.
        Chart.TrimRequested += (mode, a, b) => Vm?.Trim(mode, a, b);
        Chart.SampleJumped += s => { if (Vm is not null) Vm.PlaybackPosition = s; };
        Chart.StatusNote += text => { if (Vm is not null) Vm.InfoText = text; };

        // The Scales dialog and the view model each hold the user's
        // per-channel range/offset choices; hook them together once
        // (deferred — DataContext isn't bound yet during construction).
        DataContextChanged += (_, _) =>
        {
            // Runs on every DataContext change, so each newly bound view model gets its own scale
            // getter and setter, and a null or foreign context is skipped.
            if (Vm is null) return;
            Vm.ScalesGetter = () => Chart.ScaleOverridesInUse();
            Vm.ScalesSetter = scales => Chart.ReplaceScaleOverrides(scales);
        };
    }

    private LogViewerViewModel? Vm => DataContext as LogViewerViewModel;

    // The header grid and the data-row grids keep identical column widths;
    // ColumnWidthSync pushes the header's widths to every registered row.

    private readonly ChannelGridInteractions.DoubleClickTracker _headerClicks = new();
    /// <summary>
    /// Kept apart from the header tracker so that clicks on headers and clicks on splitters never
    /// count toward each other's double-click.
    /// </summary>
    private readonly ChannelGridInteractions.DoubleClickTracker _splitterClicks = new();
    private readonly ChannelGridInteractions.ColumnWidthSync _colSync;
    /// <summary>
    /// Non-null only between a splitter press and its release; pointer moves outside a drag only
    /// re-sync the row widths.
    /// </summary>
    private ChannelGridInteractions.ColumnDragHelper? _drag;

    private void OnViewDragOver(object? sender, DragEventArgs e) => LogDrop.Over(e);

    private void OnViewDrop(object? sender, DragEventArgs e) => LogDrop.Drop(e, Vm);

    // The colour swatch and set pickers remember which row's button opened
    // their flyout, so a pick lands on that row.
    private Button? _openColorButton;
    private Button? _openSetButton;

    private void OnColorSwatchClick(object? sender, RoutedEventArgs e)
    {
        // The swatch click fires before any pick in its flyout, so this fixes which row the pick
        // will change.
        if (sender is Button b) _openColorButton = b;
    }

    private void OnColorPickClick(object? sender, RoutedEventArgs e)
    {
        // The colour name comes from the pick button's Tag; a button without a string Tag does
        // nothing.
        if (sender is not Button { Tag: string colourName }) return;
        if (_openColorButton?.DataContext is ChannelAssignmentRow row)
            row.ColorName = colourName;
        _openColorButton?.Flyout?.Hide();
    }

    private void OnSetButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b) _openSetButton = b;
    }

    private void OnSetPickClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string setText }) return;
        if (_openSetButton?.DataContext is ChannelAssignmentRow row)
            row.Set = setText == "—" ? 0 : int.Parse(setText);
        _openSetButton?.Flyout?.Hide();
    }

    /// <summary>
    /// Maps a splitter's Tag to the header column on its left, using the same indices that
    /// AutoFitColumn uses; an unknown key gives -1, and the press then starts no drag.
    /// </summary>
    private static int LeftColumnIndexFor(string key) => key switch
    {
        "Name" => 0,
        "Unit" => 2,
        "Set" => 4,
        "Colour" => 6,
        "Axis" => 8,
        _ => -1,
    };

    /// <summary>Registers every data-row grid as it appears into
    /// <see cref="ChannelGridInteractions.ColumnWidthSync"/>.</summary>
    private void OnRowGridLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Grid grid) _colSync.Register(grid);
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { Tag: string key }) return;
        // The header's Tag is passed as the sort key, and a single press does nothing.
        if (_headerClicks.IsDoubleClick(sender)) Vm?.SortByColumnCommand.Execute(key);
    }

    private void OnSplitterPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { Tag: string key }) return;

        // Double-click auto-fits instead of starting a drag (the first press
        // of the pair never starts a drag since nothing moves between the two).
        if (_splitterClicks.IsDoubleClick(sender))
        {
            AutoFitColumn(key);
            return;
        }

        var leftIndex = LeftColumnIndexFor(key);
        if (leftIndex < 0) return;

        // A fresh helper is made for each press and bound to HeaderGrid, and leftIndex tells it
        // which column to resize.
        _drag = new ChannelGridInteractions.ColumnDragHelper(HeaderGrid);
        _drag.OnPressed((Control)sender, e, leftIndex);
    }

    private void OnSplitterPointerMoved(object? sender, PointerEventArgs e)
    {
        _drag?.OnMoved(e);
        // Runs on every move, even with no drag under way, copying the header widths to every
        // registered row.
        _colSync.ApplyToAll();
    }

    private void OnSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _drag?.OnReleased(e);
        // Cleared so that later moves can no longer resize a column.
        _drag = null;
    }

    /// <summary>Auto-fit (double-click) that also re-syncs every registered
    /// data row. Columns whose cells are popup controls (Colour, Axis) get
    /// a fixed width.</summary>
    private void AutoFitColumn(string key)
    {
        if (Vm is null) return;
        switch (key)
        {
            case "Name":
                // Only the filtered rows' names and the header caption are passed, so rows hidden
                // by the filter have no say in the fitted width.
                ChannelGridInteractions.AutoFit(HeaderGrid, columnIndex: 0,
                    Vm.FilteredRows.Select(r => r.Name), header: "Channel");
                break;
            case "Unit":
                ChannelGridInteractions.AutoFit(HeaderGrid, columnIndex: 2,
                    Vm.FilteredRows.Select(r => r.Unit), header: "Unit");
                break;
            case "Set":
                ChannelGridInteractions.AutoFit(HeaderGrid, columnIndex: 4,
                    Vm.FilteredRows.Select(r => r.SetDisplay), header: "Set");
                break;
            case "Colour":
                // Fixed widths of 54 for Colour and 44 for Axis, in the same columns 6 and 8 that
                // LeftColumnIndexFor gives.
                HeaderGrid.ColumnDefinitions[6].Width = new GridLength(54);
                break;
            case "Axis":
                HeaderGrid.ColumnDefinitions[8].Width = new GridLength(44);
                break;
        }
        // Runs for every key, including unknown ones that changed nothing, so the rows always
        // match the header afterwards.
        _colSync.ApplyToAll();
    }

    // ---- Log actions ------------------------------------------------------

    private async void OnCalcClick(object? sender, RoutedEventArgs e)
    {
        // Without a loaded log the calculated-channels dialog is not opened.
        if (Vm is null || !Vm.HasLog) return;
        await CalcChannelsView.ShowAsync(this, Vm);
    }

    private async void OnMapAnalysisClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || sender is not MenuItem { Tag: string type }) return;

        // A null snapshot means no log is loaded; otherwise it holds the ids, rows and y data that
        // the analysis windows take.
        var snapshot = Vm.AnalysisSnapshot();
        if (snapshot is null)
        {
            Vm.InfoText = "Load a log first.";
            return;
        }

        var window = TopLevel.GetTopLevel(this) as Window;
        if (window is null)
        {
            Vm.InfoText = "Map analysis needs a desktop window.";
            return;
        }

        var (ids, rows, y) = snapshot.Value;
        // The "boostlearn" tag opens FfLearnWindow, and any other tag is passed on as the
        // corrector type.
        Window analysis = type == "boostlearn"
            ? new FfLearnWindow(ids, rows, y)
            : new CorrectorWindow(type, ids, rows, y);
        await analysis.ShowDialog(window);
    }

    private async void OnScalesClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;

        // With no channel assigned to a set there is nothing to scale, so the dialog is skipped.
        var sets = Chart.ScaleGroupsInUse();
        if (sets.Count == 0)
        {
            Vm.InfoText = "Assign channels to sets first, then set scales.";
            return;
        }

        // A modal dialog needs a Window as its owner; other top levels only get the auto-scale
        // notice.
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            var dlg = new ScalesDialogWindow(Chart, sets);
            await dlg.ShowDialog(window);
            // A null summary leaves the current InfoText as it is.
            if (dlg.AppliedSummary is { } summary)
                Vm.InfoText = summary;
        }
        else
        {
            Vm.InfoText = "Per-axis scales aren't available on this platform yet — the chart auto-scales.";
        }
    }

    private async void OnLoadClick(object? sender, RoutedEventArgs e)
    {
        // The top level is null while the view is detached from any window, and no picker can be
        // opened then.
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is null) return;

        try
        {
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open a recorded datalog",
                SuggestedStartLocation = await OpenStartAsync(top),
                AllowMultiple = false,
                FileTypeFilter = new[] { LogFileType, AllFileType },
            });
            // A cancelled picker yields no item, so the path is null and nothing is loaded or
            // remembered.
            var path = await J2534RamLogger.Avalonia.Services.PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
            if (path is not null)
            {
                LastOpenFolderService.Remember(path, FolderScope);
                Vm.LoadFile(path);
            }
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Couldn't open the file picker: {ex.Message}";
        }
    }

    /// <summary>Start folder for the open/save pickers. The logging folder persists
    /// as a path, and <c>TryGetFolderFromPathAsync</c> is how Avalonia resolves it.</summary>
    private static async Task<IStorageFolder?> StartFolderAsync(TopLevel top)
    {
        try
        {
            // An empty or missing logging folder gives null, and so does any exception, and the
            // picker then opens at its own default location.
            var path = LogPathService.Load();
            return string.IsNullOrEmpty(path) || !Directory.Exists(path)
                ? null
                : await top.StorageProvider.TryGetFolderFromPathAsync(path);
        }
        catch
        {
            return null;
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is null) return;

        try
        {
            // The suggested name comes from LogName, so "run1" becomes "run1.csv" and an empty
            // name becomes "log.csv".
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export the loaded log",
                SuggestedStartLocation = await StartFolderAsync(top),
                SuggestedFileName = (string.IsNullOrEmpty(Vm.LogName) ? "log" : Vm.LogName) + ".csv",
                DefaultExtension = "csv",
                FileTypeChoices = new[] { CsvFileType, AllFileType },
            });
            // TryGetLocalPath gives null on cancel or for a file with no local path, and nothing
            // is exported then.
            var path = file?.TryGetLocalPath();
            if (path is not null)
                Vm.ExportFile(path);
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Couldn't open the save dialog: {ex.Message}";
        }
    }

    private async void OnCompareClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is null) return;

        // Toggle: if there's already a comparison loaded, just clear it.
        if (!Vm.BeginCompareOrClear()) return;

        try
        {
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Compare against a second datalog",
                SuggestedStartLocation = await OpenStartAsync(top),
                AllowMultiple = false,
                FileTypeFilter = new[] { LogFileType, AllFileType },
            });
            var path = await J2534RamLogger.Avalonia.Services.PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
            if (path is not null)
            {
                LastOpenFolderService.Remember(path, FolderScope);
                Vm.CompareWithFile(path);
            }
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Couldn't open the file picker: {ex.Message}";
        }
    }

    // ---- Graph templates (.gtpl) -------------------------------------------

    private void OnSaveTemplateClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        try
        {
            // Save/Save As split: plain Save reuses the open .gtpl path and
            // only prompts (below) when there is none.
            if (!Vm.TrySaveTemplate())
                OnSaveTemplateAsClick(sender, e);
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Save failed: {ex.Message}";
        }
    }

    private async void OnSaveTemplateAsClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is null) return;
        try
        {
            // Unlike the log pickers, the template pickers give no start folder.
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save graph template",
                SuggestedFileName = "graph_template.gtpl",
                DefaultExtension = "gtpl",
                FileTypeChoices = new[] { TplFileType, AllFileType },
            });
            var path = file?.TryGetLocalPath();
            if (path is not null)
                Vm.SaveTemplateAs(path);
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Couldn't open the save dialog: {ex.Message}";
        }
    }

    private async void OnLoadTemplateClick(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null || Vm is null) return;
        try
        {
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load graph template",
                AllowMultiple = false,
                FileTypeFilter = new[] { TplFileType, AllFileType },
            });
            // A cancelled pick gives null, and the current template is then left unchanged.
            var path = await J2534RamLogger.Avalonia.Services.PickedFile.ToLocalPathAsync(picked.FirstOrDefault());
            if (path is not null)
                Vm.LoadTemplateFrom(path);
        }
        catch (Exception ex)
        {
            Vm.InfoText = $"Couldn't load that template: {ex.Message}";
        }
    }
}
