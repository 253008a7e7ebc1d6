/*
 * Builds a searchable table from one of two sources and lets the user filter and act on its rows.
 * In file mode a chosen folder is scanned on a worker thread into FileRec records; in KIS mode the
 * owner's index rows become table rows, with engine and DME codes pulled from their descriptions.
 * Both paths fill the full list _all, and ApplyFilter then copies the matching rows into the bound
 * Rows collection and rewrites the status line. Each row's Tag holds its source record, which the
 * analyze and open commands cast back according to the current mode, so _all is rebuilt on every
 * mode switch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.BmwTools;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>A universal file search — works over any folder of files (recursive). Columns are
    /// auto-detected per file: R-code, model, engine, DME type.
    /// Type a filter (space = AND) and load any match into the Toolbox.</summary>
    public sealed partial class BmwToolboxSearchViewModel : ViewModelBase
    {
        public bool FilesMode => !KisMode;
        private readonly BmwToolboxViewModel _owner;
        private readonly List<IndexRow> _kis;

        [ObservableProperty] private bool _kisMode;
        /// <summary>
        /// Toggling the mode notifies the derived FilesMode and rebuilds headers and rows, so the
        /// Tag types in _all always match the new mode.
        /// </summary>
        partial void OnKisModeChanged(bool value) { OnPropertyChanged(nameof(FilesMode)); SwitchMode(); }

        [ObservableProperty] private string _folderPath = "";
        [ObservableProperty] private string _filter = "";
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private BmwSearchRow? _selectedRow;

        /// <summary>
        /// The full unfiltered row set for the current mode; it is replaced as a whole, never
        /// edited in place.
        /// </summary>
        private List<BmwSearchRow> _all = new();
        public ObservableCollection<BmwSearchRow> Rows { get; } = new();

        /// <summary>
        /// Column header texts, swapped by SwitchMode so the same six columns serve both modes.
        /// </summary>
        [ObservableProperty] private string _h0 = "File", _h1 = "R-code", _h2 = "Model", _h3 = "Engine", _h4 = "DME", _h5 = "Kind / subfolder";

        public BmwToolboxSearchViewModel(BmwToolboxViewModel owner)
        {
            _owner = owner;
            // A null owner leaves an empty index and an empty default folder, so the view model
            // still builds with no data.
            _kis = owner?.KisIndex ?? new List<IndexRow>();
            FolderPath = owner?.SearchDefaultFolder ?? "";
            // Called directly because KisMode starts false and no change callback fires for the
            // initial value.
            SwitchMode();
        }

        partial void OnFilterChanged(string value) => ApplyFilter();

        private void SwitchMode()
        {
            if (KisMode)
            {
                H0 = "Class"; H1 = "SGBM"; H2 = "Version"; H3 = "Container"; H4 = "Model / chassis"; H5 = "Description";
                LoadKis();
            }
            else
            {
                // The folder load below is started without being awaited; it calls ApplyFilter
                // itself when the scan finishes.
                H0 = "File"; H1 = "R-code"; H2 = "Model"; H3 = "Engine"; H4 = "DME"; H5 = "Kind / subfolder";
                // Show an empty list until an existing folder is picked.
                if (!string.IsNullOrEmpty(FolderPath) && Directory.Exists(FolderPath)) _ = LoadFilesAsync();
                else { _all = new List<BmwSearchRow>(); ApplyFilter(); }
            }
        }

        // ---- File tree mode ----
        [RelayCommand]
        private async Task BrowseFolderAsync()
        {
            var sp = GetStorageProvider(); if (sp is null) return;
            var picked = await sp.OpenFolderPickerRememberedAsync(new FolderPickerOpenOptions
            { Title = "Pick the folder of ECU files to index (subfolders included)", AllowMultiple = false });
            if (picked.Count == 0) return;
            // Only a picked folder with a local file-system path is accepted; otherwise the
            // current folder and rows stay unchanged.
            var p = picked[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(p)) return;
            FolderPath = p;
            await LoadFilesAsync();
        }

        [RelayCommand]
        private async Task RescanAsync() => await LoadFilesAsync();

        private async Task LoadFilesAsync()
        {
            // A missing folder clears the list instead of keeping rows from an earlier scan.
            if (!Directory.Exists(FolderPath)) { _all = new List<BmwSearchRow>(); ApplyFilter(); StatusText = "folder not found — Browse to a folder of ECU files"; return; }
            StatusText = "scanning…";
            List<FileRec> recs;
            var folder = FolderPath;
            // The scan runs off the UI thread; on an exception only the status changes, and the
            // previous rows remain. A scan of a folder that is no longer the chosen one is dropped.
            try { recs = await Task.Run(() => FileIndex.Scan(folder)); }
            catch (Exception ex) { if (!KisMode) StatusText = "scan error: " + ex.Message; return; }
            if (KisMode) return;
            if (folder != FolderPath) return;
            // FilterKey joins every field with spaces, so a token can match any of them, including
            // the chassis and software fields that have no column.
            _all = recs.Select(r => new BmwSearchRow
            {
                Col0 = r.Name, Col1 = r.RCode, Col2 = r.Model, Col3 = r.Engine, Col4 = r.Dme, Col5 = r.Kind + "  " + Rel(r.Folder),
                FilterKey = string.Join(" ", r.Name, r.RCode, r.Model, r.Engine, r.Dme, r.Chassis, r.Sw, r.Kind),
                Tag = r
            }).ToList();
            ApplyFilter();
        }

        // ---- KIS rom-index mode ----
        private void LoadKis()
        {
            // Matches a whole word made of B, N or S plus two digits, so a description containing
            // "N55" yields the engine "N55".
            var reEng = new Regex(@"\b([BNS]\d{2})\b");
            // Takes the code after "DME" with an optional hyphen, space or underscore; for example
            // "dme 8a2" yields "8A2" after upper-casing.
            var reDme = new Regex(@"DME[- _]?(8\d?[A-Za-z]?\d?[0-9A-Za-z]{0,2})", RegexOptions.IgnoreCase);
            _all = _kis.Select(r =>
            {
                string desc = r.Desc ?? "";
                var m1 = reEng.Match(desc); string eng = m1.Success ? m1.Groups[1].Value : "";
                var m2 = reDme.Match(desc); string dme = m2.Success ? m2.Groups[1].Value.ToUpper() : "";
                string model = KisModels.For(r.Containers);
                return new BmwSearchRow
                {
                    Col0 = r.Cls, Col1 = r.Sgbm, Col2 = r.Version, Col3 = r.Containers, Col4 = model, Col5 = desc,
                    FilterKey = string.Join(" ", r.Cls, r.Sgbm, r.Version, r.Containers, model, eng, dme, r.IsFirst, r.IsLast, desc),
                    Tag = r
                };
            }).ToList();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var f = (Filter ?? "").Trim();
            // Spaces split the filter into tokens; an empty filter gives no tokens, and All over
            // none keeps every row.
            var toks = f.Length == 0 ? new string[0] : f.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Each token must occur somewhere in FilterKey, ignoring case: "n55 f30" keeps a row
            // only if both "n55" and "f30" appear.
            var filtered = _all.Where(r => toks.All(t => r.FilterKey.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // At most 2000 rows reach the view, while the status still reports the full filtered
            // count.
            Rows.Clear(); foreach (var r in filtered.Take(2000)) Rows.Add(r);
            if (KisMode)
            {
                // These class counts are taken over all entries, not only the filtered ones.
                int swfl = _all.Count(r => ((IndexRow)r.Tag!).Cls == "SWFL"), cafd = _all.Count(r => ((IndexRow)r.Tag!).Cls == "CAFD");
                StatusText = $"{filtered.Count} shown / {_all.Count} KIS entries   |   {swfl} SWFL, {cafd} CAFD   (no R-codes in KIS — search by engine/DME/container/SGBM)";
            }
            else
            {
                // Counts distinct non-empty R-code values across all scanned files.
                int rc = _all.Select(r => r.Col1).Where(x => x != "").Distinct().Count();
                StatusText = $"{filtered.Count} shown / {_all.Count} files   |   {rc} distinct R-codes   (space = AND; select a read and Analyze, or Open folder)";
            }
        }

        [RelayCommand]
        private async Task AnalyzeSelectedAsync()
        {
            var sel = SelectedRow;
            if (sel is null) { StatusText = "Select a row first."; return; }

            if (KisMode)
            {
                // version timeline for the selected ECU/class
                var ir = (IndexRow)sel.Tag!;
                // Collects every entry that shares the selected SGBM, ordered by Version.
                var timeline = _all.Select(x => (IndexRow)x.Tag!).Where(x => x.Sgbm == ir.Sgbm).OrderBy(x => x.Version).ToList();
                // The count includes repeats, but the listed versions are de-duplicated and capped
                // at 12.
                StatusText = $"{ir.Cls} {ir.Sgbm} — {timeline.Count} versions: {string.Join(", ", timeline.Select(x => "v" + x.Version).Distinct().Take(12))}";
            }
            else
            {
                var fr = (FileRec)sel.Tag!;
                if (_owner != null) await _owner.LoadReadFromSearchAsync(fr.Path);
                StatusText = "Loaded " + fr.Name + " into the BMW Toolbox.";
            }
        }

        [RelayCommand]
        private void OpenSelectedFolder()
        {
            // Only file rows carry a path, so the command does nothing in KIS mode or with no
            // selection.
            var sel = SelectedRow; if (sel is null || KisMode) return;
            var fr = (FileRec)sel.Tag!;
            // Any failure to open the file manager is ignored.
            try { Services.PlatformLauncher.ShowInFolder(fr.Path); } catch { }
        }

        /// <summary>
        /// Strips the scan root from the folder to show a relative subfolder, using "." for the
        /// root itself; if the replace throws, the folder is returned unchanged.
        /// </summary>
        private string Rel(string folder) { try { var r = folder.Replace(FolderPath, "").TrimStart('\\', '/'); return r.Length == 0 ? "." : r; } catch { return folder; } }

        /// <summary>
        /// Returns null when there is no desktop lifetime or main window, and BrowseFolderAsync
        /// then returns without doing anything.
        /// </summary>
        private static IStorageProvider? GetStorageProvider() =>
            global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d ? d.MainWindow?.StorageProvider : null;
    }
}
