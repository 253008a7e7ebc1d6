/*
 * Holds one recorded datalog in parallel per-column arrays and lets the user assign its channels
 * to graph sets, add formula-based calculated columns, trim, export, play a cursor along it and
 * overlay a second log. LoadFile reads the file, re-adds saved calculated channels, builds one
 * ChannelAssignmentRow per column and applies the remembered template or rebuilds the chart
 * series. Every later change that alters the columns (a trim, or a calculated channel being added,
 * edited or removed) follows the same path: recompute the calculated columns, rebuild the rows,
 * put each row's set, axis and colour back by channel name, then rebuild the series.
 * PlaybackPosition drives PlaybackSample, which pushes the cursor readout into the visible rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Review of a recorded log. Every logged channel has a row that can be assigned to a graph set;
    /// the number of sets comes from the set-count selector.
    /// </summary>
    public sealed partial class LogViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// _names, _units, _comments and _data are indexed by column: recorded columns come first
        /// and calculated ones start at index _baseN. _time has one entry per sample.
        /// </summary>
        private string[] _names = Array.Empty<string>();
        private string[] _units = Array.Empty<string>();
        private string[] _comments = Array.Empty<string>();
        /// <summary>
        /// Each column is one channel's samples. Some code paths treat a null column as empty.
        /// </summary>
        private double[][] _data = Array.Empty<double[]>();
        private double[] _time = Array.Empty<double>();
        private int _baseN;                  // columns read from the file, before any calculated ones
        private readonly List<CalcDef> _calcs = new();   // calculated channels, in the order they'll be added
        private string? _tplPath;                        // the .gtpl this layout was loaded from / saved to

        /// <summary>
        /// Rows has one row per column, in column order until the user sorts. FilteredRows holds a
        /// subset of the same row instances and is rebuilt, never edited in place.
        /// </summary>
        public ObservableCollection<ChannelAssignmentRow> Rows { get; } = new();
        public ObservableCollection<ChannelAssignmentRow> FilteredRows { get; } = new();

        [ObservablePropertyAttribute] private string _filterText = "";

        /// <summary>Apply the Plotted-only filter.</summary>
        [ObservablePropertyAttribute] private bool _plottedOnly;

        [ObservablePropertyAttribute] private bool _setupExpanded = true;
        [ObservablePropertyAttribute] private string _logName = "";
        [ObservablePropertyAttribute] private string _infoText = "Load a recorded datalog (CSV / MDF) to review it.";
        [ObservablePropertyAttribute] private bool _hasLog;
        /// <summary>
        /// Always replaced with a new list, never mutated, so the chart gets a change notification.
        /// </summary>
        [ObservablePropertyAttribute] private IReadOnlyList<ChartStaticSeries> _chartSeries = Array.Empty<ChartStaticSeries>();
        /// <summary>
        /// Null whenever no comparison log is loaded.
        /// </summary>
        [ObservablePropertyAttribute] private IReadOnlyList<ChartStaticSeries>? _chartOverlay;

        [ObservablePropertyAttribute] private bool _centerCursor;

        /// <summary>
        /// One-based. SetCountIndex is the zero-based view of it for a selector, so SetCount 1 is
        /// index 0.
        /// </summary>
        [ObservablePropertyAttribute] private int _setCount = 1;

        /// <summary>Overlay cursor position (sample index). -1 = no cursor. Drives the readout
        /// values in the channel grid and the cursor line in the chart.</summary>
        [ObservablePropertyAttribute] private int _playbackSample = -1;

        /// <summary>
        /// The timeline slider's sample index. Its change hook copies it into PlaybackSample and
        /// refreshes the time text.
        /// </summary>
        [ObservablePropertyAttribute] private int _playbackPosition;
        /// <summary>
        /// The last sample index, or 0 when the log has one sample or none.
        /// </summary>
        [ObservablePropertyAttribute] private int _playbackMax;
        [ObservablePropertyAttribute] private string _playbackTimeText = "";
        [ObservablePropertyAttribute] private bool _isPlaying;
        /// <summary>
        /// Each tick calls PlayStep. It is stopped by TogglePlay, by PlayStep at the end of the
        /// log, and by SetupTransport whenever a log is loaded or trimmed.
        /// </summary>
        private readonly DispatcherTimer _playTimer;

        /// <summary>Second log overlaid on top of the current one (A/B comparison).</summary>
        [ObservablePropertyAttribute] private bool _isComparing;
        /// <summary>
        /// Offset of the overlay in samples. The slider runs from -BShiftRange to +BShiftRange.
        /// </summary>
        [ObservablePropertyAttribute] private int _bShiftValue;
        [ObservablePropertyAttribute] private int _bShiftRange = 10;
        [ObservablePropertyAttribute] private string _shiftInfoText = "";

        public LogViewerViewModel()
        {
            // A tick every 33 ms. PlayStep's step size uses the same 0.033 figure.
            _playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _playTimer.Tick += (_, _) => PlayStep();
        }

        public ObservableCollection<RecentLog> RecentLogs { get; } = new();

        /// <summary>Per-column sort direction (true = ascending) for the next click on that column.</summary>
        private readonly Dictionary<string, bool> _sortAsc = new();

        /// <summary>
        /// Rebuilt on every filter change, sort and row rebuild. Rows with Set below 1 are hidden
        /// when PlottedOnly is on, and the rest must match every text term against name, unit or
        /// comment.
        /// </summary>
        private void RebuildFilteredRows()
        {
            FilteredRows.Clear();
            var terms = TextFilter.Terms(FilterText);
            foreach (var r in Rows)
            {
                if (PlottedOnly && r.Set < 1) continue;
                if (!TextFilter.Matches(terms, r.Name, r.Unit, r.Comment)) continue;
                // OnPlaybackSampleChanged only reaches rows already in FilteredRows, so a row that
                // re-enters the list gets the current cursor here.
                r.SetCursor(PlaybackSample);
                FilteredRows.Add(r);
            }
        }

        [RelayCommand]
        private void ToggleSetup() => SetupExpanded = !SetupExpanded;

        /// <summary>How many channels have been assigned to a profile.</summary>
        public int PlottedCount => Rows.Count(r => r.Set > 0);

        /// <summary>
        /// Computed, so RebuildSeries raises the change notifications for this and PlottedCount
        /// itself.
        /// </summary>
        public bool HasAnyPlotted => PlottedCount > 0;
        /// <summary>
        /// Returns the live _time array, not a copy. Trim and LoadFile raise the change
        /// notification after they replace it.
        /// </summary>
        public double[] TimeAxis => _time;

        /// <summary>Snapshot of the loaded log (time in seconds), or null when nothing is loaded.</summary>
        public (string[] Names, double[][] Data, double[] TimeSeconds)? AnalysisSnapshot()
        {
            // Needs at least two samples. n is the smaller of the name and data counts, so a
            // mismatch cannot index past either array.
            if (_time.Length < 2 || _names.Length == 0) return null;
            int n = Math.Min(_names.Length, _data.Length);
            var seconds = new double[_time.Length];
            // Divides each time value by 1000; for example 1500 becomes 1.5.
            for (int i = 0; i < seconds.Length; i++) seconds[i] = _time[i] / 1000.0;
            // The outer arrays are new, but each column is the same array the view model holds.
            return (_names.Take(n).ToArray(),
                    _data.Take(n).Select(d => d ?? Array.Empty<double>()).ToArray(),
                    seconds);
        }

        public string Title => !string.IsNullOrEmpty(LogName) ? LogName : "New tab";
        /// <summary>
        /// Index 0 maps to SetCount 1, index 2 to SetCount 3.
        /// </summary>
        public int SetCountIndex { get => SetCount - 1; set => SetCount = value + 1; }

        /// <summary>
        /// Double-typed wrapper for the timeline slider's two-way binding,
        /// rounded to a whole sample index.
        /// </summary>
        public double PlaybackPositionForUi
        {
            get => PlaybackPosition;
            // Rounds to a whole sample; 41.6 becomes 42.
            set => PlaybackPosition = (int)Math.Round(value);
        }

        public double PlaybackMaxForUi => PlaybackMax;

        public double BShiftValueForUi
        {
            get => BShiftValue;
            // Same rounding as the playback slider, applied to the overlay offset.
            set => BShiftValue = (int)Math.Round(value);
        }

        public double BShiftRangeForUi => BShiftRange;
        /// <summary>
        /// The negative of the range, so the shift slider is symmetric around zero.
        /// </summary>
        public double BShiftMinForUi => -BShiftRange;

        [RelayCommand]
        private void SortByColumn(string column)
        {
            // A column with no entry, or one last sorted descending, sorts ascending. For example,
            // a first click on "Name" stores true and sorts ascending, and the next click reads
            // true and sorts descending.
            bool asc = !(_sortAsc.TryGetValue(column, out var v) && v);
            _sortAsc[column] = asc;

            // Any unrecognised column name falls back to sorting by Name.
            Comparison<ChannelAssignmentRow> cmp = column switch
            {
                "Unit" => (a, b) => CellCmp(a.Unit, b.Unit),
                "Set" => (a, b) => a.Set.CompareTo(b.Set),
                "Colour" => (a, b) => CellCmp(a.ColorName, b.ColorName),
                "Comment" => (a, b) => CellCmp(a.Comment, b.Comment),
                "Axis" => (a, b) => a.OwnAxis.CompareTo(b.OwnAxis),
                _ => (a, b) => CellCmp(a.Name, b.Name),
            };

            // The comparison is multiplied by +1 or -1 to reverse it. OrderBy is stable, so rows
            // that compare equal keep their current relative order.
            var sorted = Rows.OrderBy(r => r, Comparer<ChannelAssignmentRow>.Create((x, y) => (asc ? 1 : -1) * cmp(x, y))).ToList();
            // Rows is cleared and refilled instead of replaced because it is a get-only collection
            // the view binds to.
            Rows.Clear();
            foreach (var r in sorted) Rows.Add(r);
            RebuildFilteredRows();
        }

        /// <summary>
        /// Compares numerically only when both cells parse as numbers, so "9" sorts before "10"; as
        /// text, "10" would come first. Otherwise it compares case-insensitive ordinal text, with
        /// null treated as empty.
        /// </summary>
        private static int CellCmp(string a, string b)
        {
            if (double.TryParse(a, out var da) && double.TryParse(b, out var db)) return da.CompareTo(db);
            return string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Rebuild the chart series from the current assignments.</summary>
        private void RebuildSeries()
        {
            // PlottedCount and HasAnyPlotted are computed from Rows, so they are announced here
            // whenever the assignments may have changed.
            OnPropertyChanged(nameof(PlottedCount));
            OnPropertyChanged(nameof(HasAnyPlotted));
            var list = new List<ChartStaticSeries>();
            int n = 0;
            foreach (var r in Rows)
            {
                // Unplotted rows get a grey auto colour and no series.
                if (r.Set < 1) { r.AutoColorArgb = unchecked((int)0xFF808080); continue; }
                list.Add(new ChartStaticSeries
                {
                    Name = r.Name, Unit = r.Unit, Comment = r.Comment, Data = r.Data,
                    Set = r.Set, OwnAxis = r.OwnAxis, ColorArgb = r.ColorArgb
                });
                // Only plotted rows advance n, so the third plotted row gets palette entry 2, and
                // the palette wraps when there are more plotted rows than entries.
                r.AutoColorArgb = GraphColorPalette.AutoOrderArgb[n % GraphColorPalette.AutoOrderArgb.Length];
                n++;
            }
            ChartSeries = list;
        }

        // ------------------------------------------------------------- recent logs

        public bool HasRecent => RecentLogs.Count > 0;

        /// <summary>Most recent logs from the logging folder, newest first; empty when it isn't chosen yet.</summary>
        [RelayCommand]
        public void RefreshRecent()
        {
            // Cleared first, so an unreadable or unset folder leaves an empty list.
            RecentLogs.Clear();
            try
            {
                string? dir = LogPathService.Load();
                // LogPathService supplies the logging folder. The finally block still raises
                // HasRecent on this early return.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                // Keeps .csv, .mdf and .dat files in any letter case, newest by last write time
                // first, at most 60 of them.
                var files = new DirectoryInfo(dir).GetFiles()
                    .Where(f => f.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
                             || f.Extension.Equals(".mdf", StringComparison.OrdinalIgnoreCase)
                             || f.Extension.Equals(".dat", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(60);
                foreach (var f in files)
                    RecentLogs.Add(new RecentLog(f.FullName, Path.GetFileNameWithoutExtension(f.Name), f.LastWriteTime.ToString("d MMM HH:mm"), FormatSize(f.Length)));
            }
            catch { /* unreadable folder: just leave the list empty */ }
            finally { OnPropertyChanged(nameof(HasRecent)); }
        }

        /// <summary>
        /// For example 500 gives "500 B", 2048 gives "2 KB", and 3,500,000 gives "3.3 MB", which is
        /// 3,500,000 / 1,048,576 rounded to one decimal.
        /// </summary>
        private static string FormatSize(long bytes)
            => bytes < 1024 * 1024 ? (bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:F0} KB")
                                   : $"{bytes / 1024.0 / 1024:F1} MB";

        /// <summary>Open a log straight from the recent list.</summary>
        [RelayCommand]
        public void OpenRecent(RecentLog? r)
        {
            // A null entry does nothing.
            if (r != null) LoadFile(r.Path);
        }

        public sealed record RecentLog(string Path, string Name, string WhenText, string SizeText);

        // --------------------------------------------------------------- timebase (trim) + export
        public bool HasAssignments => Rows.Any(r => r.Set > 0);

        // ------------------------------------------------------------ timeline transport

        private void SetupTransport()
        {
            // The generated setters only raise their hooks when a value changes, so PlaybackSample
            // and the time text are set here directly instead of relying on PlaybackPosition's
            // hook when it is already 0.
            _playTimer.Stop();
            IsPlaying = false;
            PlaybackPosition = 0;
            PlaybackMax = Math.Max(0, _time.Length - 1);
            PlaybackSample = 0;
            UpdatePlaybackTimeText();
        }

        [RelayCommand]
        private void StepCursor(string what)
        {
            // Accepts "-sample", "+sample", "-second" and "+second". Any other string steps
            // forward one sample. The result is clamped to 0..PlaybackMax.
            if (!HasLog || PlaybackMax <= 0) return;
            int unit = what is "-second" or "+second" ? Math.Max(1, SamplesPerSecond()) : 1;
            int delta = what is "-sample" or "-second" ? -unit : unit;
            PlaybackPosition = Math.Clamp(PlaybackPosition + delta, 0, PlaybackMax);
        }

        /// <summary>
        /// Counts sample intervals per 1000 time units. For example, 201 samples from 0 to 10000
        /// gives 200 / 10 = 20. A single sample, or a span of zero or less, gives 1.
        /// </summary>
        private int SamplesPerSecond()
        {
            if (_time.Length < 2) return 1;
            double spanMs = _time[^1] - _time[0];
            if (spanMs <= 0) return 1;
            return Math.Max(1, (int)Math.Round((_time.Length - 1) / (spanMs / 1000.0)));
        }

        /// <summary>Point the timeline/export machinery at <paramref name="path"/> (CSV or MDF).</summary>
        public void LoadFile(string path)
        {
            // The fields are only assigned after the reader returns, so a file that fails to read
            // leaves the previous log in place and only InfoText changes.
            try
            {
                string[] n, u, cm; double[][] d; double[] tt;
                // IsMdf chooses the reader; anything else is read as CSV.
                if (DatalogIo.IsMdf(path)) DatalogIo.ReadMdf(path, out n, out u, out d, out tt, out cm);
                else DatalogIo.ReadCsv(path, out n, out u, out d, out tt, out cm);
                _names = n; _units = u; _comments = cm; _data = d; _time = tt;
                // Set before AddSavedCalcs, because that method and RecomputeCalcColumns treat the
                // first _baseN columns as the recorded ones.
                _baseN = n.Length;
                _calcs.Clear();
                OnPropertyChanged(nameof(TimeAxis));
                LogName = Path.GetFileNameWithoutExtension(path);
                _tplPath = null;                  // a fresh file has no layout of its own yet
                ClearCompare();                   // a new primary invalidates any overlay cut for the old one
                int skipped = AddSavedCalcs();    // each tab keeps its own calculated channels
                // Rows are built after the calculated columns are appended, so calculated channels
                // get rows too and a template can assign them.
                BuildRows();
                string tplNote = "";              // and so does each tab's graph layout
                string? remembered = GraphTemplateStore.LastTemplate();
                // When the remembered template applies, it rebuilds the series itself. Otherwise
                // the series are rebuilt here from the fresh rows.
                if (remembered != null && ApplyTemplateFile(remembered))
                {
                    _tplPath = remembered;
                    tplNote = "  ·  template: " + Path.GetFileName(remembered);
                }
                else RebuildSeries();
                SetupTransport();

                HasLog = true;
                SetupExpanded = false;             // got a log: the picker has done its job
                double span = tt.Length > 1 ? tt[^1] - tt[0] : 0;
                if (_calcs.Count > 0) tplNote += $"  ·  {_calcs.Count} calculated channel(s)";
                if (skipped > 0) tplNote += $"  ·  {skipped} saved calculated channel(s) skipped (a channel they read is not in this log)";
                // Uses _baseN, so the channel count excludes calculated channels.
                InfoText = $"{_baseN} channel(s), {tt.Length:N0} sample(s), {span / 1000:0.0}s  -  ECU: {EcuDetect.Detect(n)}{tplNote}";
            }
            catch (Exception ex) { InfoText = "Couldn't read this file: " + ex.Message; }
        }

        /// <summary>Write the currently-loaded log out as a CSV to <paramref name="path"/>.</summary>
        public void ExportFile(string path)
        {
            // Writes every column in _names, calculated ones included, and writes the trimmed
            // range if a trim was made.
            if (!HasLog) { InfoText = "Load a log first."; return; }
            try
            {
                DatalogIo.WriteCsv(path, _names, _units, _comments, _data, _time);
                InfoText = $"Exported {_time.Length:N0} sample(s) x {_names.Length} channel(s) -> {Path.GetFileName(path)}";
            }
            catch (Exception ex) { InfoText = "Export failed: " + ex.Message; }
        }

        /// <summary>
        /// Cut the loaded log down to the bit you need: <paramref name="mode"/> is
        /// <c>"before"</c> (drop the start, keep from A onwards), <c>"after"</c> (drop the end, keep up to A)
        /// or <c>"between"</c> (A..B). Mutates the in-memory log only; the file on disk is
        /// untouched. Assignments survive by channel name.
        /// </summary>
        public void Trim(string mode, int a, int b)
        {
            // For example, with n = 1000: "between" with a = 700 and b = 200 keeps 200..700, which
            // is 501 samples; "before" with a = 300 keeps 300..999; "after" with a = 300 keeps
            // 0..300. Any other mode string is treated as "between".
            int n = _time.Length;
            if (!HasLog || n < 2) return;
            int first, last;
            if (mode == "before") { first = a; last = n - 1; }
            else if (mode == "after") { first = 0; last = a; }
            else { first = Math.Min(a, b); last = Math.Max(a, b); }
            // Out-of-range indices are clamped to the log instead of rejected.
            first = Math.Max(0, first);
            last = Math.Min(n - 1, last);
            // A result of fewer than two samples, or one that would keep everything, returns early
            // with a message and changes nothing.
            if (last - first + 1 < 2) { InfoText = "That would leave fewer than 2 samples, so nothing was cut."; return; }
            if (first == 0 && last == n - 1) { InfoText = "Nothing to cut: the cursor is at the end of the log."; return; }

            int keep = last - first + 1;
            for (int c = 0; c < _data.Length; c++)
            {
                var src = _data[c] ?? Array.Empty<double>();
                var cut = new double[keep];
                // Copes with columns shorter than the time array. For example, a 600-long column
                // cut from first = 200 with keep = 501 copies 400 values and leaves the last 101
                // at 0.
                int avail = Math.Min(keep, Math.Max(0, src.Length - first));
                if (avail > 0) Array.Copy(src, first, cut, 0, avail);
                _data[c] = cut;
            }
            // The range creates a new array covering first..last inclusive.
            _time = _time[first..(last + 1)];

            // Rebuild the rows around the shortened arrays, then put the assignments back by channel name.
            RecomputeCalcColumns();           // recorded columns survive a trim; calculated ones are recomputed over the shorter range
            // Assignments are keyed by name. TryAdd keeps the first row when a name appears more
            // than once.
            var prevAssignments = new Dictionary<string, (int set, bool ownAxis, int argb)>(StringComparer.Ordinal);
            foreach (var r in Rows) prevAssignments.TryAdd(r.Name, (r.Set, r.OwnAxis, r.ColorArgb));
            ClearCompare();                 // the cut-down log no longer lines up with the loaded overlay
            BuildRows();
            foreach (var r in Rows)
                if (prevAssignments.TryGetValue(r.Name, out var prev))
                {
                    r.OwnAxis = prev.ownAxis; r.ColorArgb = prev.argb;
                    r.Set = prev.set;
                }

            // SetupTransport runs after the arrays are cut, so PlaybackMax matches the new length
            // and the cursor returns to 0.
            RebuildSeries();
            OnPropertyChanged(nameof(TimeAxis));
            SetupTransport();

            // The time values are ms, as in AnalysisSnapshot.
            double spanSec = (_time[^1] - _time[0]) / 1000.0;
            InfoText = $"Trimmed: kept {keep:N0} of {n:N0} samples ({spanSec:0.0}s). The file on disk is unchanged; use Export log... to save this.";
        }

        // ------------------------------------------------------ calculated channels (loaded log)

        /// <summary>The calculated channels added to the loaded log, in evaluation order.</summary>
        public IReadOnlyList<CalcDef> Calcs => _calcs;

        /// <summary>The column index of <paramref name="name"/> among the first <paramref name="limit"/> columns
        /// already in the log, or -1. Exact match first, then case-insensitive.</summary>
        private int ColumnOf(string name, int limit)
        {
            // Exact matches win, so with columns "RPM" and "rpm", "rpm" resolves to index 1. "Rpm"
            // has no exact match and falls back to the first case-insensitive one, index 0.
            for (int i = 0; i < limit && i < _names.Length; i++)
                if (string.Equals(_names[i], name, StringComparison.Ordinal)) return i;
            for (int i = 0; i < limit && i < _names.Length; i++)
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Every channel that already exists in the loaded log -- recorded columns plus any
        /// calculated one added so far -- as (name, unit, isCalculated), for building a formula's
        /// insert menu. <paramref name="editingName"/> is the calculated channel being edited (if
        /// any): only calculated channels before it in the list are listed, because a formula may
        /// not reference itself or anything defined after it.</summary>
        public IReadOnlyList<(string Name, string Unit, bool IsCalculated)> ChannelsFor(string? editingName)
        {
            int limit = ReadableLimit(editingName);
            var list = new List<(string, string, bool)>();
            for (int i = 0; i < limit && i < _names.Length; i++)
                list.Add((_names[i], i < _units.Length ? _units[i] : "", i >= _baseN));
            return list;
        }

        private int ReadableLimit(string? editingName)
        {
            // For example, with _baseN = 20 and calculated channels [A, B, C], editing "B" gives
            // limit 21: every recorded column plus A. A name not in the list gives the full width.
            int limit = _names.Length;       // a normal (not calculated) edit sees everything already here
            if (editingName != null)
            {
                int ci = _calcs.FindIndex(c => string.Equals(c.Name, editingName, StringComparison.OrdinalIgnoreCase));
                if (ci >= 0) limit = _baseN + ci;   // a calculated edit is limited to what comes before it
            }
            return limit;
        }

        /// <summary>
        /// ErrorPos comes from CalcException.Position, and References from the parsed expression.
        /// </summary>
        public sealed record CalcPreview(bool Ok, string Error, int ErrorPos, double[]? Values, IReadOnlyList<string> References);

        /// <summary>Compile and evaluate <paramref name="formula"/> against the loaded log without
        /// committing anything.</summary>
        public CalcPreview EvaluateFormula(string formula, string? editingName)
        {
            if (!HasLog) return new CalcPreview(false, "Load a log first.", 0, null, Array.Empty<string>());
            int limit = ReadableLimit(editingName);
            try
            {
                // Names resolve through ColumnOf limited to the readable columns, so a formula
                // cannot read the channel being edited or anything after it. Only CalcException is
                // turned into a failed preview.
                var expr = CalcExpr.Parse(formula, n => ColumnOf(n, limit));
                return new CalcPreview(true, "", 0, expr.Evaluate(_data, _time), expr.References);
            }
            catch (CalcException ex) { return new CalcPreview(false, ex.Message, ex.Position, null, Array.Empty<string>()); }
        }

        /// <summary>Where the overlay cursor sits right now, as a seconds-from-start-of-log time and
        /// its sample index. 0/0 when there's no log or no cursor.</summary>
        public (double seconds, int sample) CursorPosition()
        {
            // A negative cursor counts as sample 0, and the index is clamped to the log. The time
            // is relative to the first sample and divided by 1000; for example, 2500 - 500 gives
            // 2.0.
            int s = Math.Clamp(PlaybackSample < 0 ? 0 : PlaybackSample, 0, Math.Max(0, _time.Length - 1));
            return (_time.Length == 0 ? 0 : (_time[s] - _time[0]) / 1000.0, s);
        }

        /// <summary>
        /// Add a new calculated channel to the loaded log, or replace <paramref name="replacing"/>'s
        /// definition if it's already one. Validates before touching anything: the name can't clash
        /// with a recorded channel or another calculated one; the formula must compile and reference
        /// only channels that already exist at this point in the list (so nothing can be circular).
        /// </summary>
        public string? AddOrUpdateCalc(CalcDef def, string? replacing)
        {
            // Returns null on success, or a message for the user. Every check runs before any
            // state changes.
            if (!HasLog) return "Load a log first.";
            string name = def.Name.Trim();
            if (name.Length == 0) return "Give the channel a name.";

            // A clash with a recorded channel is case-insensitive.
            for (int i = 0; i < _baseN; i++)
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase))
                    return "This log already has a channel called \"" + name + "\". Pick another name.";
            // editIndex is -1 when nothing is being replaced or the replaced name is not a
            // calculated channel. In that case the definition is added as new.
            int editIndex = replacing == null ? -1 : _calcs.FindIndex(c => string.Equals(c.Name, replacing, StringComparison.OrdinalIgnoreCase));
            int clash = _calcs.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            // Matching the entry being edited is allowed, so saving under the same name, or only
            // changing its letter case, passes.
            if (clash >= 0 && clash != editIndex)
                return "There is already a calculated channel called \"" + name + "\". Edit that one, or pick another name.";
            // A rename is blocked while another formula contains "[oldname]" in any letter case.
            // The comparison is ordinal, so a case-only rename is checked too.
            if (editIndex >= 0 && !string.Equals(_calcs[editIndex].Name, name, StringComparison.Ordinal))
                foreach (var other in _calcs)
                    if (!ReferenceEquals(other, _calcs[editIndex]) && other.Formula.Contains("[" + _calcs[editIndex].Name + "]", StringComparison.OrdinalIgnoreCase))
                        return $"\"{other.Name}\" reads [{_calcs[editIndex].Name}], so it can't be renamed until that formula is changed.";

            // Evaluated with the old name as the editing name, so an edit may only read channels
            // before it. A new channel may read every existing column.
            var check = EvaluateFormula(def.Formula, replacing);
            if (!check.Ok) return check.Error;

            var trimmedDef = new CalcDef(name, def.Unit.Trim(), def.Formula.Trim());
            string? renamedFrom = editIndex >= 0 && !string.Equals(_calcs[editIndex].Name, name, StringComparison.Ordinal) ? _calcs[editIndex].Name : null;
            if (editIndex >= 0) _calcs[editIndex] = trimmedDef; else _calcs.Add(trimmedDef);
            ApplyCalcChange(name, renamedFrom, isNew: editIndex < 0);

            // The saved store keeps its own order. A renamed or edited entry is removed under both
            // names and reinserted at its old index. For example, renaming Y to W in [X, Y, Z]
            // gives [X, W, Z].
            var saved = CalcChannelStore.Load();
            int savedIndex = saved.FindIndex(c => string.Equals(c.Name, renamedFrom ?? name, StringComparison.OrdinalIgnoreCase));
            saved.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                              || (renamedFrom != null && string.Equals(c.Name, renamedFrom, StringComparison.OrdinalIgnoreCase)));
            if (savedIndex >= 0) saved.Insert(Math.Min(savedIndex, saved.Count), trimmedDef); else saved.Add(trimmedDef);
            CalcChannelStore.Save(saved);
            InfoText = $"Calculated channel \"{name}\" {(editIndex < 0 ? "added" : "updated")}: {trimmedDef.Formula}";
            return null;
        }

        /// <summary>Delete a calculated channel from the loaded log. Several calculated channels can
        /// read each other, so deleting one may cascade to others that referenced it -- those are
        /// removed too and the message says how many went with it.</summary>
        public void RemoveCalc(string name)
        {
            int idx = _calcs.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return;
            _calcs.RemoveAt(idx);
            // Counted after the removal, so any drop below this is the channels that cascaded, not
            // the one removed by name.
            int before = _calcs.Count;
            // RecomputeCalcColumns drops every channel whose formula no longer resolves without
            // the removed one.
            ApplyCalcChange(newName: null, renamedFrom: null, isNew: false);
            var saved = CalcChannelStore.Load();
            saved.RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            CalcChannelStore.Save(saved);
            InfoText = "Calculated channel \"" + name + "\" removed." + (_calcs.Count < before ? $" {before - _calcs.Count} other calculated channel(s) that read it were removed from this log too." : "");
        }

        /// <summary>Recompute the calculated columns and rebuild the rows, preserving every other
        /// channel's existing assignment (set, axis grouping, colour), then refresh the chart. If
        /// <paramref name="isNew"/> is set, <paramref name="newName"/> starts in set 1.</summary>
        private void ApplyCalcChange(string? newName, string? renamedFrom, bool isNew)
        {
            // Snapshots each row's set, axis and colour by name before the rows are rebuilt.
            var keep = new Dictionary<string, (int set, bool ownAxis, int argb)>(StringComparer.Ordinal);
            foreach (var r in Rows) keep.TryAdd(r.Name, (r.Set, r.OwnAxis, r.ColorArgb));
            // On a rename, the old name's assignment is copied under the new name so the renamed
            // channel keeps its set.
            if (newName != null && renamedFrom != null && keep.TryGetValue(renamedFrom, out var renamedPrev)) keep[newName] = renamedPrev;
            RecomputeCalcColumns();
            BuildRows();
            foreach (var r in Rows)
            {
                if (keep.TryGetValue(r.Name, out var prev))
                {
                    r.OwnAxis = prev.ownAxis; r.ColorArgb = prev.argb;
                    r.Set = prev.set;
                }
                else if (isNew && newName != null && string.Equals(r.Name, newName, StringComparison.Ordinal))
                    r.Set = 1;
            }
            RebuildSeries();
        }

        /// <summary>Re-add every calculated channel saved from a previous session. One whose name
        /// clashes with a recorded channel or an already-added calculated one is skipped; one whose
        /// formula can't be computed on this log is dropped. Returns how many were skipped or dropped.</summary>
        private int AddSavedCalcs()
        {
            // Saved definitions are appended in stored order after _calcs has been cleared by
            // LoadFile. The return adds the ones RecomputeCalcColumns could not compute to the
            // name clashes.
            int skipped = 0;
            foreach (var saved in CalcChannelStore.Load())
            {
                bool clashesRecorded = false;
                for (int i = 0; i < _baseN; i++)
                    if (string.Equals(_names[i], saved.Name, StringComparison.OrdinalIgnoreCase)) clashesRecorded = true;
                if (clashesRecorded || _calcs.Any(c => string.Equals(c.Name, saved.Name, StringComparison.OrdinalIgnoreCase))) { skipped++; continue; }
                _calcs.Add(saved);
            }
            return skipped + RecomputeCalcColumns();
        }

        /// <summary>Drop and rebuild every calculated column from the current recorded columns,
        /// iterating until each one either computes or can't (its formula may reference an earlier
        /// calculated channel in the same list). Calculated channels that still can't compute after
        /// the loop are removed outright (this is the deletion-cascade path). Returns how many were
        /// removed.</summary>
        private int RecomputeCalcColumns()
        {
            // Starts from the recorded columns alone and appends each calculated column as it
            // computes, so the arrays end up with recorded columns followed by calculated ones.
            var names = new List<string>(_names.Take(_baseN));
            var units = new List<string>(_units.Take(_baseN));
            var comments = new List<string>(_comments.Take(_baseN));
            var data = new List<double[]>(_data.Take(_baseN));
            var remaining = new List<CalcDef>(_calcs);
            var kept = new List<CalcDef>();

            bool progress = true;
            // Repeats until a full pass adds nothing. For example, with [B reads A, A reads RPM],
            // the first pass fails B and adds A, and the second pass adds B. The kept order is
            // then [A, B], which can differ from the order in _calcs.
            while (remaining.Count > 0 && progress)
            {
                progress = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var def = remaining[i];
                    try
                    {
                        // Anything already appended in this rebuild may be referenced, including
                        // channels computed earlier in the same pass.
                        int limit = names.Count;   // only what come before it may be referenced
                        var expr = CalcExpr.Parse(def.Formula, n => IndexIn(names, n, limit));
                        // The column list is copied on every attempt, so each formula sees exactly
                        // the columns present at that moment.
                        var vals = expr.Evaluate(data.ToArray(), _time);
                        names.Add(def.Name); units.Add(def.Unit); comments.Add("calculated");
                        data.Add(vals); kept.Add(def);
                        remaining.RemoveAt(i); i--; progress = true;
                    }
                    catch (CalcException) { /* needs a channel that doesn't exist yet (or one that's been deleted) -- retry next pass */ }
                }
            }
            // Whatever is left never computed and is not put back into _calcs.
            int removed = remaining.Count;

            // _calcs is replaced with the channels that computed, in the order they computed. The
            // arrays are swapped in together so they stay parallel.
            _calcs.Clear(); _calcs.AddRange(kept);
            _names = names.ToArray(); _units = units.ToArray(); _comments = comments.ToArray(); _data = data.ToArray();
            return removed;
        }

        /// <summary>Like <see cref="ColumnOf"/> but over a raw name list (used while recomputing,
        /// before <c>_names</c>/<c>_data</c> have been swapped in yet).</summary>
        private static int IndexIn(System.Collections.Generic.List<string> names, string name, int limit)
        {
            // Same two-step lookup as ColumnOf: an exact match first, then a case-insensitive one.
            for (int i = 0; i < limit; i++)
                if (string.Equals(names[i], name, StringComparison.Ordinal)) return i;
            for (int i = 0; i < limit; i++)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// Creates new row objects, so callers that need the previous assignments restore them by
        /// name afterwards. Each row gets RebuildSeries as its callback.
        /// </summary>
        private void BuildRows()
        {
            Rows.Clear();
            for (int i = 0; i < _names.Length; i++)
            {
                // A name with no matching data column gets an empty series.
                var data = i < _data.Length ? _data[i] : Array.Empty<double>();
                var row = new ChannelAssignmentRow(
                    _names[i],
                    i < _units.Length ? _units[i] : "",
                    i < _comments.Length ? _comments[i] : "",
                    data,
                    RebuildSeries);
                Rows.Add(row);
            }
            RebuildFilteredRows();
        }

        partial void OnFilterTextChanged(string value)
        {
            RebuildFilteredRows();   // filters as you type; the row widgets stay alive
        }

        partial void OnPlottedOnlyChanged(bool value)
        {
            RebuildFilteredRows();
        }

        partial void OnLogNameChanged(string value) => OnPropertyChanged(nameof(Title));

        /// <summary>
        /// SetCountIndex is derived, so its notification is raised here, and the series are rebuilt
        /// for the new set count.
        /// </summary>
        partial void OnSetCountChanged(int value)
        {
            OnPropertyChanged(nameof(SetCountIndex));
            RebuildSeries();
        }

        partial void OnPlaybackPositionChanged(int value)
        {
            PlaybackSample = value;                 // the overlay cursor follows the sample
            // The double-typed slider wrapper is derived, so it needs its own notification.
            OnPropertyChanged(nameof(PlaybackPositionForUi));
            UpdatePlaybackTimeText();
        }

        partial void OnPlaybackSampleChanged(int value)
        {
            // Only visible rows are updated. Hidden rows pick up the cursor when
            // RebuildFilteredRows shows them again.
            foreach (var row in FilteredRows) row.SetCursor(value);
        }

        partial void OnPlaybackMaxChanged(int value) => OnPropertyChanged(nameof(PlaybackMaxForUi));

        partial void OnBShiftValueChanged(int value)
        {
            OnPropertyChanged(nameof(BShiftValueForUi));
            UpdateShiftInfoText();
        }

        partial void OnBShiftRangeChanged(int value)
        {
            OnPropertyChanged(nameof(BShiftRangeForUi));
            OnPropertyChanged(nameof(BShiftMinForUi));
        }

        [RelayCommand]
        private void TogglePlay()
        {
            // Pressing play at or past the end restarts from sample 0.
            if (!HasLog || _time.Length < 2) return;
            if (IsPlaying)
            {
                IsPlaying = false;
                _playTimer.Stop();
                return;
            }
            if (PlaybackPosition >= PlaybackMax) PlaybackPosition = 0;
            IsPlaying = true;
            _playTimer.Start();
        }

        private void PlayStep()
        {
            // Advances by the sample count times 0.033 divided by the time span in seconds, at
            // least 1 per tick. For example, 10,000 samples over 100,000 ms (100 s) gives 3 per
            // tick. The 1e-9 floor keeps the division finite when the span is zero.
            if (_time.Length < 2) { IsPlaying = false; _playTimer.Stop(); return; }
            double spanMs = _time[^1] - _time[0];
            int step = Math.Max(1, (int)Math.Round(_time.Length * 0.033 / Math.Max(1e-9, spanMs / 1000.0)));
            int pos = PlaybackPosition + step;
            // Reaching the end clamps to the last sample and stops the timer.
            if (pos >= PlaybackMax) { pos = PlaybackMax; IsPlaying = false; _playTimer.Stop(); }
            PlaybackPosition = pos;
        }

        private void UpdatePlaybackTimeText()
        {
            if (_time.Length < 2) { PlaybackTimeText = ""; return; }
            // Measured from the first sample's time, with the position clamped into the array.
            double into = (_time[Math.Clamp(PlaybackPosition, 0, _time.Length - 1)] - _time[0]) / 1000.0;
            double len = (_time[^1] - _time[0]) / 1000.0;
            PlaybackTimeText = $"{into:0.0} / {len:0.0} s";
        }

        /// <summary>Clears an active overlay and returns false; otherwise returns true so the caller
        /// can pick a second log to compare against.</summary>
        public bool BeginCompareOrClear()
        {
            // Returns true when nothing is overlaid; the caller then chooses a file and calls
            // CompareWithFile.
            if (IsComparing) { ClearCompare(); InfoText = "Overlay cleared."; return false; }
            return true;
        }

        /// <summary>Overlay a second log's data for every plotted channel it also carries, matched by
        /// name; channels it doesn't carry are left out.</summary>
        public void CompareWithFile(string path)
        {
            try
            {
                string[] n, u, cm; double[][] d; double[] tt;
                if (DatalogIo.IsMdf(path)) DatalogIo.ReadMdf(path, out n, out u, out d, out tt, out cm);
                else DatalogIo.ReadCsv(path, out n, out u, out d, out tt, out cm);

                // index of the first column carrying each name (the same channel can show up more than once)
                var byName = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
                // Only the first column with a given name is indexed.
                for (int i = 0; i < n.Length; i++) if (!byName.ContainsKey(n[i])) byName[n[i]] = i;

                // one overlay series per plotted channel the other log carries
                var list = new List<ChartStaticSeries>();
                foreach (var r in Rows)
                {
                    // Only plotted rows are overlaid, matched by exact name. Each overlay series
                    // carries the name, data and set, with no unit or colour.
                    if (r.Set < 1 || !byName.TryGetValue(r.Name, out var j)) continue;
                    list.Add(new ChartStaticSeries { Name = r.Name, Data = d[j], Set = r.Set });
                }
                // When nothing matches, any existing overlay and shift are left as they were.
                if (list.Count == 0)
                {
                    InfoText = "None of the shown channels were found in that log.";
                    return;
                }

                ChartOverlay = list;
                IsComparing = true;
                int longest = list.Max(o => o.Data.Length);
                // The shift range is the longest overlay series, but never below 10; a 5000-sample
                // overlay allows -5000..5000.
                BShiftRange = Math.Max(10, longest);
                BShiftValue = 0;
                InfoText = $"Comparing against {Path.GetFileName(path)} ({list.Count} channel(s) matched).";
            }
            catch (Exception ex)
            {
                InfoText = "Compare failed: " + ex.Message;
            }
        }

        /// <summary>Back to the single loaded log.</summary>
        private void ClearCompare()
        {
            // Called by LoadFile and Trim as well, since both change what the overlay would be
            // aligned against.
            ChartOverlay = null;
            IsComparing = false;
            BShiftValue = 0;
            ShiftInfoText = "";
        }

        /// <summary>Time text for the current comparison offset (samples × the loaded log's average step).</summary>
        private void UpdateShiftInfoText()
        {
            if (!IsComparing) { ShiftInfoText = ""; return; }
            // The average step is the full span divided by the number of intervals. For example,
            // 1001 samples from 0 to 20000 ms gives a step of 20 ms, so a shift of 50 shows "+50
            // samples (1s)".
            double dt = _time.Length > 1 ? (_time[^1] - _time[0]) / (_time.Length - 1) : 0;
            double sec = BShiftValue * dt / 1000.0;
            ShiftInfoText = $"B shift: {(BShiftValue >= 0 ? "+" : "")}{BShiftValue} samples ({sec:0.###}s)";
        }

        // ---------------------------------------------------------------- graph templates

        /// <summary>The .gtpl this tab's graph layout was loaded from / last saved to, if any.</summary>
        private string? CurrentTemplatePath()
        {
            // This tab's own template wins. Otherwise the globally remembered one is used if the
            // file still exists.
            if (!string.IsNullOrEmpty(_tplPath)) return _tplPath;
            string? remembered = GraphTemplateStore.LastTemplate();
            return remembered != null && File.Exists(remembered) ? remembered : null;
        }

        /// <summary>Writes the current profiles back to the file this tab's layout came from;
        /// false when there isn't one yet (the caller then opens the Save dialog).</summary>
        public bool TrySaveTemplate()
        {
            // With no template path, returns false without writing anything.
            string? path = CurrentTemplatePath();
            if (path == null) return false;
            SaveTemplateAs(path);
            return true;
        }

        public void SaveTemplateAs(string path)
        {
            var extra = new GraphTemplateIo.Extras();
            foreach (var r in Rows)
            {
                // A colour of 0 means no chosen colour and is not saved.
                if (r.Set < 1) continue;   // colours/axis/scale of a channel that isn't plotted go nowhere
                if (r.ColorArgb != 0) extra.Colors[r.TemplateKey] = r.ColorName;
                if (r.OwnAxis) extra.OwnAxis.Add(r.TemplateKey);
            }
            // Scales come from the view through ScalesGetter. When it is not wired, no scales are
            // saved.
            var scales = ScalesGetter?.Invoke();
            if (scales != null) foreach (var kv in scales) extra.Scales[kv.Key] = kv.Value;

            // Save returning false is reported as nothing to save, and the path is not remembered.
            if (GraphTemplateIo.Save(path, SetCount, Rows.Select(r => (r.TemplateKey, r.Set)), extra))
            {
                GraphTemplateStore.Remember(path);
                _tplPath = path;
                InfoText = "Saved template to " + Path.GetFileName(path) + ".";
            }
            else InfoText = "Nothing to save -- assign channels to sets first.";
        }

        /// <summary>Loads a graph layout from a .gtpl file (set count + profile memberships).</summary>
        public void LoadTemplateFrom(string path)
        {
            try
            {
                // Only a successful apply becomes this tab's template and the remembered one.
                if (ApplyTemplateFile(path))
                {
                    GraphTemplateStore.Remember(path);
                    _tplPath = path;
                    InfoText = "Loaded template: " + Path.GetFileName(path) + ".";
                }
                else
                    InfoText = "Load failed (file unreadable or empty).";
            }
            catch (Exception ex)
            {
                InfoText = "Load failed: " + ex.Message;
            }
        }

        /// <summary>Core of a template load: set count, memberships, and the sidecar extras.
        /// Channels the template names but the current log doesn't carry are ignored; recorded
        /// colours/axis/scales come back from the sidecar.</summary>
        private bool ApplyTemplateFile(string path)
        {
            // Returns false when GraphTemplateIo.Load yields null, before any row changes.
            var tpl = GraphTemplateIo.Load(path);
            if (tpl == null) return false;

            var (setCount, assignments) = tpl.Value;
            // SetCount is applied first, and its change hook also rebuilds the series.
            SetCount = setCount;
            var used = new int[9];
            foreach (var r in Rows)
            {
                int set = 0;
                // Only sets 1..8 are accepted, with at most 12 channels per set, given in row
                // order. For example, 15 channels listed for set 2 put the first 12 in that set
                // and leave 3 unplotted.
                if (assignments.TryGetValue(r.TemplateKey, out int s) && s >= 1 && s <= 8 && used[s] < 12)
                {
                    set = s;
                    used[s]++;
                }
                r.Set = set;   // anything not in the file (different channel set) stays unused
            }

            // When there are no extras, each row keeps its current axis and colour. When there are
            // extras, a row not listed gets a colour of 0 and no own axis.
            var extra = GraphTemplateIo.LoadExtras(path);
            if (extra != null)
            {
                foreach (var r in Rows)
                {
                    r.OwnAxis = extra.OwnAxis.Contains(r.TemplateKey);
                    r.ColorArgb = extra.Colors.TryGetValue(r.TemplateKey, out var c)
                        ? GraphColorPalette.ArgbFromName(c)
                        : 0;
                }
                // Does nothing until the view assigns ScalesSetter.
                ScalesSetter?.Invoke(extra.Scales);
            }
            // Called unconditionally, so the chart reflects the new sets even when the set count
            // did not change.
            RebuildSeries();
            return true;
        }

        /// <summary>Per-profile scale capture/restore, wired by the view (the scales live in the chart).</summary>
        public Func<IReadOnlyDictionary<string, (double min, double max)>>? ScalesGetter { get; set; }
        /// <summary>
        /// Wired by the view. While it and ScalesGetter are null, templates neither restore nor
        /// save scales.
        /// </summary>
        public Action<IReadOnlyDictionary<string, (double min, double max)>>? ScalesSetter { get; set; }
    }
}
