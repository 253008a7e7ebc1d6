/*
 * Builds a table of catalog software releases grouped by family or module label and sizes each
 * group, using measured on-disk sizes when exact mode is on. Every option change calls Refresh.
 * Refresh takes all releases and can keep only the newest per ID. It sizes them against
 * FolderPath, aggregates them into rows and writes a summary status. Browsing sets the folder and
 * turns exact mode on. Export writes the current Rows as CSV.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.BmwTools;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class PsdzdataFamilySizerViewModel : ViewModelBase
{
    /// <summary>
    /// Cleared and rebuilt on every Refresh, and read by the CSV export, so the export always
    /// matches what is on screen.
    /// </summary>
    public ObservableCollection<FamilySizeDisplayRow> Rows { get; } = [];

    [ObservableProperty] private string _folderPath = "";
    [ObservableProperty] private bool _useExactSizes;
    [ObservableProperty] private bool _newestOnly = true;
    [ObservableProperty] private bool _groupByFamily = true;
    [ObservableProperty] private string _statusText = "Loading…";
    [ObservableProperty] private string _selfTestText = "";
    [ObservableProperty] private bool _selfTestVisible;

    public PsdzdataFamilySizerViewModel()
    {
        // Loads the table straight away, so the "Loading…" status is replaced by the first summary
        // or by the catalog error.
        Refresh();
    }

    partial void OnFolderPathChanged(string value)
    {
        // Only refreshes while exact sizes are on; switching exact mode on triggers its own
        // refresh, which then uses the current folder.
        if (UseExactSizes) Refresh();
    }

    partial void OnNewestOnlyChanged(bool value) => Refresh();

    partial void OnUseExactSizesChanged(bool value) => Refresh();

    partial void OnGroupByFamilyChanged(bool value) => Refresh();

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        IStorageProvider? storage = GetStorageProvider();
        if (storage is null)
        {
            StatusText = "No window is available to open a folder picker.";
            return;
        }

        FolderPickerOpenOptions options = new()
        {
            Title = "Select the psdzdata \"swe\" folder (contains btld\\, swfl\\, ...)",
            AllowMultiple = false,
        };
        IReadOnlyList<IStorageFolder> picked = await storage.OpenFolderPickerRememberedAsync(options);
        // A cancelled picker returns no folders and leaves everything unchanged.
        if (picked.Count == 0) return;
        string? path = picked[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            StatusText = "Could not resolve a local path for the selected folder.";
            return;
        }

        // Setting the folder before enabling exact mode gives exactly one refresh. If exact mode
        // was already on, the folder change refreshes and setting the same value again raises no
        // change. If it was off, the folder change is ignored and the mode change refreshes.
        FolderPath = path;
        UseExactSizes = true;
    }

    [RelayCommand]
    private void Refresh()
    {
        if (SweCatalog.LoadError.Length > 0)
        {
            // Rows are cleared so stale results are not left beside the error.
            StatusText = SweCatalog.LoadError;
            Rows.Clear();
            return;
        }
        var all = SweCatalog.AllReleases();
        var pool = NewestOnly ? PsdzFamily.NewestPerId(all) : all;
        var sized = PsdzFamily.SizeReleases(pool, FolderPath, UseExactSizes);
        // Counted before aggregation; it fills the "matched/shown" figure in the status text.
        int fromDisk = sized.Count(x => x.FromDisk);
        var rows = PsdzFamily.Aggregate(sized, GroupByFamily);
        Rows.Clear();
        foreach (var r in rows)
        {
            // The label follows each row's exactness: all releases measured gives on-disk, some
            // gives mixed, and none gives catalog estimate.
            string source = r.AllExact ? "on-disk (exact)" : r.AnyExact ? "mixed (some on-disk, some catalog est.)" : "catalog estimate";
            Rows.Add(new FamilySizeDisplayRow
            {
                Bucket = r.Bucket,
                Kind = r.Kind,
                DistinctIds = r.DistinctIds,
                Releases = r.Releases,
                TotalSize = PsdzFamily.FormatSize(r.TotalBytes),
                SizeSource = source
            });
        }
        // The grand total is summed over the individual sized releases, not over the formatted
        // rows.
        long grand = sized.Sum(x => x.Bytes);
        // The matched-on-disk note appears only when exact mode is on and the folder exists;
        // otherwise the status shows the estimate hint.
        bool onDisk = UseExactSizes && Directory.Exists(FolderPath);
        StatusText = $"{all.Count} releases from bmw_swe_segments.csv ({pool.Count} shown"
            + $" after \"{(NewestOnly ? "newest per ID" : "all versions")}\" filter); {rows.Count} rows; grand total {PsdzFamily.FormatSize(grand)}."
            + (onDisk
                ? $"  [{fromDisk}/{pool.Count} releases matched on disk under {FolderPath};"
                  + " the rest use the catalog's declared segment-byte estimate]"
                : "  [catalog estimate — point at a psdzdata \"swe\" folder above for exact on-disk sizes]");
    }

    [RelayCommand]
    private void RunSelfTest()
    {
        SelfTestText = PsdzFamily.SelfTest();
        SelfTestVisible = true;
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        IStorageProvider? storage = GetStorageProvider();
        if (storage is null)
        {
            StatusText = "No window is available to open a save dialog.";
            return;
        }

        FilePickerSaveOptions options = new()
        {
            Title = "Export CSV",
            SuggestedFileName = "psdzdata_family_sizes.csv",
            FileTypeChoices =
            [
                new FilePickerFileType("CSV") { Patterns = ["*.csv"] },
            ],
        };
        IStorageFile? file = await storage.SaveFilePickerRememberedAsync(options);
        if (file is null) return;
        string? path = file.TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            StatusText = "Could not resolve a local path for the save target.";
            return;
        }

        var sb = new StringBuilder();
        // The first column is named for the current grouping mode, because Bucket holds either a
        // family or a module label.
        sb.AppendLine(GroupByFamily
            ? "family,kind,distinct_ids,releases,total_size,size_source"
            : "dme_label,kind,distinct_ids,releases,total_size,size_source");
        foreach (var r in Rows)
        {
            // Text columns go through Csv; the two counts are integers and are written unquoted.
            sb.AppendLine(string.Join(",",
                Csv(r.Bucket), Csv(r.Kind), r.DistinctIds, r.Releases, Csv(r.TotalSize), Csv(r.SizeSource)));
        }
        await File.WriteAllTextAsync(path, sb.ToString());
        StatusText = $"Wrote {path}";
    }

    /// <summary>
    /// Quotes a field when it holds a comma, quote or newline, and doubles any inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string s) => s.IndexOfAny([',', '"', '\n']) >= 0
        ? '"' + s.Replace("\"", "\"\"") + '"'
        : s;

    /// <summary>
    /// A storage provider exists only under a desktop lifetime with a main window; callers report a
    /// status message when this returns null.
    /// </summary>
    private static IStorageProvider? GetStorageProvider()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.MainWindow?.StorageProvider;
        return null;
    }
}
