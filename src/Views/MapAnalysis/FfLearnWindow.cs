/*
 * Learns a boost feed-forward duty map from a logged drive and a flash image, then shows the
 * result and exports it. The constructor indexes the log's channels by name and reports which of
 * the needed ones are present. BrowseBin loads an image, which enables Find and Analyse. Run
 * clones the image and calls BoostFfLearn.Learn, then keeps the Result together with the modified
 * clone. The heat map, changed-cell list, clipboard copy, CSV and Apply all read that stored
 * Result and never learn again, and loading, scanning or a refused run disables the export
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.Views.MapAnalysis
{
    // Learn a boost FF map (setpoint x rpm -> duty %) from a datalog.
    internal sealed class FfLearnWindow : Window
    {
        /// <summary>
        /// Log channels keyed by name, ignoring case; when a name repeats, the first column with it
        /// is kept and later ones are dropped.
        /// </summary>
        private readonly Dictionary<string, double[]> _byName;
        /// <summary>
        /// Row count handed to Learn: the time array's length, or the first data column's length
        /// when there is no time array, or 0 when neither exists.
        /// </summary>
        private readonly int _samples;
        /// <summary>
        /// Bytes of the opened file. Run only ever clones them, so every Analyse starts from the
        /// file as loaded and not from an earlier result.
        /// </summary>
        private byte[] _img;
        private string _binPath;

        private readonly TextBox _txtBin, _txtBase;
        private readonly NumericUpDown _numSet, _numRate, _numSupport, _numDpvds;
        private readonly NumericUpDown _numRpmLo, _numRpmHi, _numBstLo, _numBstHi;
        private readonly Button _btnFind, _btnRun, _btnCsv, _btnApply, _btnCopy;
        private readonly ComboBox _heat;
        private readonly CheckBox _chkAxes;
        private readonly TextBlock _legend;
        private readonly MapGridView _heatGrid;
        private readonly ListBox _cells;
        private readonly StackPanel _log;
        private readonly ScrollViewer _logScroll;

        private BoostFfLearn.Result _res;         // exactly what Apply writes -- never re-learned under the user
        /// <summary>
        /// The clone that the stored result was learned into; Apply writes the record into this
        /// array and saves it, so it must always be replaced together with _res.
        /// </summary>
        private byte[] _workImg;
        /// <summary>
        /// Min support of the last successful run, not the live box value, so that greying and the
        /// legend keep describing the result on screen if the box is edited afterwards.
        /// </summary>
        private double _minSupportUsed = 3;
        /// <summary>
        /// Changed cells keyed by y * NX + x; in a 16-wide map, row 2 column 3 is key 35. It is
        /// rebuilt on every successful Run.
        /// </summary>
        private readonly Dictionary<int, BoostFfLearn.CellRow> _changed = new Dictionary<int, BoostFfLearn.CellRow>();

        public FfLearnWindow(string[] names, double[][] data, double[] time)
        {
            _byName = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // names and data are parallel arrays and the loop stops at the shorter one; either
            // being null gives zero channels instead of throwing.
            for (int c = 0; c < (names?.Length ?? 0) && c < (data?.Length ?? 0); c++)
                if (!string.IsNullOrEmpty(names[c]) && !_byName.ContainsKey(names[c])) _byName[names[c]] = data[c];
            // Example: with time null and data[0] holding 5000 values, _samples is 5000.
            _samples = time != null ? time.Length : (data != null && data.Length > 0 && data[0] != null ? data[0].Length : 0);

            Title = "Boost feed-forward -- learn map from log";
            Width = 1180; Height = 860; MinWidth = 900; MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _txtBin = new TextBox { IsReadOnly = true, Watermark = "Flash file holding the FF map" };
            _txtBase = new TextBox { Text = "0x" + 0x560000.ToString("X6"), Width = 90 };

            // FindMap later narrows this spinner's Maximum to the number of sets it found.
            _numSet     = MapUi.Num(0, 7, 2, 0, 1);
            _numRate    = MapUi.Num(0.05m, 1.0m, 0.60m, 2, 0.05m);
            _numSupport = MapUi.Num(1, 100, 3, 1, 1);
            _numDpvds   = MapUi.Num(10, 2000, 150, 0, 1);
            // These learn-window defaults must match the values the Reset button restores in
            // BuildUi.
            _numRpmLo = MapUi.Num(0, 12000, 0, 0, 100);
            _numRpmHi = MapUi.Num(0, 12000, 8000, 0, 100);
            _numBstLo = MapUi.Num(0, 5000, 0, 0, 50);
            _numBstHi = MapUi.Num(0, 5000, 3500, 0, 50);

            // Find and Analyse wait for an image; CSV, Apply and Copy wait for a successful
            // Analyse.
            _btnFind = new Button { Content = "Find" }; _btnFind.IsEnabled = false;
            _btnRun = new Button { Content = "Analyse" }; _btnRun.IsEnabled = false;
            _btnCsv = new Button { Content = "Save CSV..." }; _btnCsv.IsEnabled = false;
            _btnApply = new Button { Content = "Apply -> Save As..." }; _btnApply.IsEnabled = false;
            _btnCopy = new Button { Content = "Copy map" }; _btnCopy.IsEnabled = false;
            // The item order is the mode index that RefreshHeat and UpdateLegend branch on (0
            // duty, 1 change, 2 support), so reordering it swaps the modes.
            _heat = new ComboBox { ItemsSource = new[] { "Duty %", "Change", "Data support" }, SelectedIndex = 0, MinWidth = 130 };
            _chkAxes = new CheckBox { Content = "Copy with axes" };
            _legend = new TextBlock { Foreground = MapUi.Dim, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            _heatGrid = new MapGridView();
            _cells = new ListBox
            {
                FontFamily = new FontFamily("Menlo,Cascadia Code,Consolas,monospace"),
                FontSize = 12
            };
            _log = new StackPanel { Spacing = 1 };
            _logScroll = new ScrollViewer { Content = _log, Padding = new Thickness(8) };

            // BuildUi places and wires the controls created above, so it has to run after all of
            // them exist.
            BuildUi();

            Say("Boost feed-forward learn -- builds the FF duty map from this log.");
            Say("");
            Say("Open the .bin that carries the addon's FF map, then Analyse. The log supplies boost setpoint");
            Say("(pvds_w_msg) x engine speed (nmot_w); the duty comes from boost_final / tvldst_w_msg, or from");
            Say("boost_ff_out + boost_pid_trim when the addon was driving (boost_mode = 1).");
            Say("");
            Say("Cells with no evidence are left exactly as they are -- this refines a map, it never repaints one.");
            // Runs after the intro text so that the channel check is the last thing shown before
            // any file is opened.
            ReportChannels();
            UpdateLegend();
        }

        private void BuildUi()
        {
            Button browse = new Button { Content = "Open..." };
            // The handlers are async lambdas so that the file dialogs and clipboard calls can be
            // awaited without blocking the UI thread.
            browse.Click += async delegate { await BrowseBin(); };
            _btnFind.Click += delegate { FindMap(); };
            _btnRun.Click += async delegate { await Run(); };
            _btnCsv.Click += async delegate { await SaveCsv(); };
            _btnApply.Click += async delegate { await Apply(); };
            // The checkbox is read at click time, so toggling it needs no handler of its own.
            _btnCopy.Click += async delegate { await CopyMap(_chkAxes.IsChecked == true); };

            // Local helper for the plain labels in the option bars.
            TextBlock L(string s) { return new TextBlock { Text = s }; }

            ToolTip.SetTip(_txtBase, "Offset of map SET 0 in the file. Only this is assumed -- dimensions, axes and scaling all come from the record itself.\nIf a build moves the map, press Find.");
            ToolTip.SetTip(_btnFind, "Scan the file for the map by its own structure (plausible dims, strictly-ascending axes, consecutive sets).\nNothing is applied silently -- what it found is listed first.");
            ToolTip.SetTip(_numRate, "How much of the correction to apply per pass. 0.6 converges without chasing noise; 1.0 jumps straight to the measured value.");
            ToolTip.SetTip(_numSupport, "A cell needs at least this much accumulated weight before it is written. Below it the cell is LEFT ALONE.");
            ToolTip.SetTip(_numDpvds, "Samples where the boost setpoint moved more than this between rows are transients and are skipped.");
            ToolTip.SetTip(_btnApply, "Writes the refined map into a NEW .bin -- the file you opened is never modified.");

            Grid fileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
            TextBlock fileLabel = new TextBlock { Text = "Flash file (holds the FF map):" };
            fileLabel.VerticalAlignment = VerticalAlignment.Center;
            fileRow.Children.Add(fileLabel);
            Grid.SetColumn(_txtBin, 1); Grid.SetColumn(browse, 2);
            fileRow.Children.Add(_txtBin); fileRow.Children.Add(browse);

            WrapPanel bar1 = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (Control c in new Control[] { L("Map base:"), _txtBase, _btnFind,
                                                  L("Set:"), _numSet,
                                                  L("Rate:"), _numRate,
                                                  L("Min support:"), _numSupport,
                                                  L("Max d-boost (hPa):"), _numDpvds,
                                                  _btnRun, _btnCsv, _btnApply })
            {
                // Every control in the bar gets the same right and bottom margin so that wrapped
                // rows stay evenly spaced.
                c.Margin = new Thickness(0, 0, 8, 6); c.VerticalAlignment = VerticalAlignment.Center; bar1.Children.Add(c);
            }

            Button fromLog = new Button { Content = "From log" };
            fromLog.Click += delegate { WindowFromLog(); };
            Button reset = new Button { Content = "Reset" };
            // Restores the constructor's defaults, which cover the whole map.
            reset.Click += delegate { _numRpmLo.Value = 0; _numRpmHi.Value = 8000; _numBstLo.Value = 0; _numBstHi.Value = 3500; Say("Learn window reset to the full map.", MapUi.Dim); };
            ToolTip.SetTip(fromLog, "Set the window to the range actually present in this log (5th..95th percentile), so it covers the drive without the idle tails.");

            WrapPanel bar2 = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (Control c in new Control[] { L("Learn window -- rpm:"), _numRpmLo, L("to"), _numRpmHi,
                                                  L("boost (hPa):"), _numBstLo, L("to"), _numBstHi,
                                                  fromLog, reset })
            {
                c.Margin = new Thickness(0, 0, 8, 6); c.VerticalAlignment = VerticalAlignment.Center; bar2.Children.Add(c);
            }

            StackPanel top = new StackPanel { Spacing = 6 };
            top.Margin = new Thickness(0, 0, 0, 8);
            top.Children.Add(fileRow);
            top.Children.Add(bar1);
            top.Children.Add(bar2);

            // Both calls return early until a result exists; the legend is set first so that it
            // describes the same mode the grid is about to draw.
            _heat.SelectionChanged += delegate { UpdateLegend(); RefreshHeat(); };

            WrapPanel heatBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            foreach (Control c in new Control[] { L("Heat:"), _heat, _chkAxes, _btnCopy, _legend })
            {
                c.Margin = new Thickness(0, 0, 8, 4); c.VerticalAlignment = VerticalAlignment.Center; heatBar.Children.Add(c);
            }
            DockPanel heatPanel = new DockPanel();
            DockPanel.SetDock(heatBar, Dock.Top);
            heatPanel.Children.Add(heatBar);
            heatPanel.Children.Add(_heatGrid);

            TabControl tabs = new TabControl
            {
                ItemsSource = new[]
                {
                    new TabItem { Header = "Heat map", Content = heatPanel },
                    new TabItem { Header = "Changed cells", Content = _cells }
                }
            };

            // Rows 3* and 2* share the height left after the 6-pixel splitter, so the tabs start
            // with 60 % and the log with 40 %.
            Grid split = new Grid { RowDefinitions = new RowDefinitions("3*,6,2*") };
            GridSplitter div = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetRow(div, 1); Grid.SetRow(_logScroll, 2);
            split.Children.Add(tabs); split.Children.Add(div); split.Children.Add(_logScroll);

            DockPanel root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(split);
            Content = root;
        }

        /// <summary>
        /// Appends one line to the log panel; an empty string becomes a blank spacer 8 units high.
        /// </summary>
        private void Say(string s, IBrush c = null)
        {
            _log.Children.Add(new TextBlock
            {
                Text = s,
                Foreground = c,
                FontFamily = new FontFamily("Menlo,Cascadia Code,Consolas,monospace"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = s.Length == 0 ? 8 : 0
            });
            // Keeps the newest line in view after every message.
            _logScroll.ScrollToEnd();
        }

        /// <summary>
        /// The X axis and duty channels are checked by exact name, while rpm goes through
        /// PickChannel over the candidate list. Duty accepts either of its two channels, and the
        /// addon needs both of its channels. Only a missing axis or duty channel produces the
        /// warning; without the addon channels the log is still usable in SEED mode.
        /// </summary>
        private void ReportChannels()
        {
            Say("");
            bool hPvds = _byName.ContainsKey("pvds_w_msg");
            string rpm = BoostFfLearn.PickChannel(_byName, BoostFfLearn.C_RPM_NAMES);
            bool hRpm = rpm != null;
            bool hDuty = _byName.ContainsKey("tvldst_w_msg") || _byName.ContainsKey("boost_final");
            bool hAddon = _byName.ContainsKey("boost_ff_out") && _byName.ContainsKey("boost_pid_trim");
            Say("this log:  " + _samples + " samples", MapUi.Dim);
            Say("   " + (hPvds ? "OK  " : "MISSING  ") + "pvds_w_msg   (boost setpoint -- the X axis)", hPvds ? MapUi.Good : MapUi.Bad);
            Say("   " + (hRpm ? "OK  " + rpm : "MISSING  " + string.Join(" / ", BoostFfLearn.C_RPM_NAMES)) + "   (engine speed -- the Y axis)", hRpm ? MapUi.Good : MapUi.Bad);
            // The extra note appears only when both rpm candidates are in the log, naming the one
            // PickChannel chose.
            if (hRpm && _byName.ContainsKey("nmot_w") && _byName.ContainsKey("Epm_nEng"))
                Say("        (log carries both; " + rpm + " is used)", MapUi.Dim);
            Say("   " + (hDuty ? "OK  " : "MISSING  ") + "tvldst_w_msg / boost_final   (duty -- SEED target)", hDuty ? MapUi.Good : MapUi.Bad);
            Say("   " + (hAddon ? "OK  addon channels present -> REFINE where boost_mode = 1" : "absent  -> SEED mode (bootstrap from the logged duty)"), MapUi.Dim);
            if (!hPvds || !hRpm || !hDuty)
                Say("Add the missing channel(s) to the .cfg and re-log -- without them there is nothing to learn from.", MapUi.Warn);
        }

        // The default window is the WHOLE map, so a log that only drove part of
        // it learns exactly what it could and then silently looks like it did
        // nothing. This fits the window to the data instead: 5th..95th
        // percentile, which drops the idle/cold-start tails without shrinking
        // to the mean.
        private void WindowFromLog()
        {
            // Uses the same rpm choice that ReportChannels reported.
            string rpm = BoostFfLearn.PickChannel(_byName, BoostFfLearn.C_RPM_NAMES);
            double[] r, p;
            if (rpm == null || !_byName.TryGetValue(rpm, out r) || !_byName.TryGetValue("pvds_w_msg", out p))
            {
                Say("Need " + string.Join(" or ", BoostFfLearn.C_RPM_NAMES) + ", plus pvds_w_msg, in the log to read a window off it.", MapUi.Bad);
                return;
            }
            double rLo, rHi, bLo, bHi;
            if (!Pct(r, out rLo, out rHi) || !Pct(p, out bLo, out bHi))
            {
                Say("Not enough valid samples in the log to read a window off it.", MapUi.Bad);
                return;
            }
            // Rounds outward to the spinner steps. Example: rpm 1834..6512 becomes 1800..6600, and
            // boost 812..2417 becomes 800..2450 hPa.
            _numRpmLo.Value = (decimal)Math.Floor(rLo / 100) * 100;
            _numRpmHi.Value = (decimal)Math.Ceiling(rHi / 100) * 100;
            _numBstLo.Value = (decimal)Math.Floor(bLo / 50) * 50;
            _numBstHi.Value = (decimal)Math.Ceiling(bHi / 50) * 50;
            Say("Window from log (5th..95th percentile): rpm " + _numRpmLo.Value?.ToString("0") + ".." + _numRpmHi.Value?.ToString("0") +
                ", boost " + _numBstLo.Value?.ToString("0") + ".." + _numBstHi.Value?.ToString("0") + " hPa.", MapUi.Good);
        }

        /// <summary>
        /// Sets lo and hi to the 5th and 95th percentile of the finite values. NaN and infinities
        /// are dropped, and fewer than 20 remaining values fail. With 200 values, lo is v[10] and
        /// hi is v[190]. The Min guard keeps the upper index inside the list. A constant channel
        /// fails because hi must exceed lo.
        /// </summary>
        private static bool Pct(double[] a, out double lo, out double hi)
        {
            lo = hi = 0;
            if (a == null) return false;
            List<double> v = new List<double>();
            foreach (double x in a) if (!double.IsNaN(x) && !double.IsInfinity(x)) v.Add(x);
            if (v.Count < 20) return false;
            v.Sort();
            lo = v[(int)(v.Count * 0.05)];
            hi = v[Math.Min(v.Count - 1, (int)(v.Count * 0.95))];
            return hi > lo;
        }

        /// <summary>
        /// If the read fails, the previous image and path stay loaded.
        /// </summary>
        private async Task BrowseBin()
        {
            string path = await MapUi.PickOpen(this, "Open the flash file holding the FF map", "ECU flash images", "*.bin", "*.bdc");
            if (path == null) return;
            try { _img = File.ReadAllBytes(path); _binPath = path; }
            catch (Exception ex) { Say("Could not read the file: " + ex.Message, MapUi.Bad); return; }
            _txtBin.Text = path;
            // A new image makes any earlier result belong to a different file, so the export
            // buttons are turned off until the next Analyse.
            _btnRun.IsEnabled = _btnFind.IsEnabled = true;
            _btnApply.IsEnabled = _btnCsv.IsEnabled = _btnCopy.IsEnabled = false;
            Say("");
            Say("-- " + Path.GetFileName(path) + "   (" + _img.Length.ToString("N0") + " bytes)", MapUi.Warn);
        }

        /// <summary>
        /// Accepts an optional 0x prefix and ignores underscores and spaces, so "0x560000",
        /// "56_0000" and "56 00 00" all parse the same way. An empty box returns false with no
        /// message. bas only matters when the method returns true.
        /// </summary>
        private bool TryBase(out int bas)
        {
            bas = 0x560000;
            string t = (_txtBase.Text ?? "").Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            t = t.Replace("_", "").Replace(" ", "");
            if (t.Length == 0) return false;
            // Base-16 Convert.ToInt32 reads eight-digit values as two's complement, so "FFFFFFFF"
            // gives -1; the check below catches that. Text that is not hex or is too long throws
            // and is reported instead.
            try { bas = Convert.ToInt32(t, 16); }
            catch { Say("Map base '" + _txtBase.Text + "' isn't a hex offset.", MapUi.Bad); return false; }
            if (bas < 0) { Say("Map base must be positive.", MapUi.Bad); return false; }
            return true;
        }

        /// <summary>
        /// Lists every candidate record that FindMaps returns and adopts the first one as the base.
        /// It then caps Set to that record's set count and warns when the set count looks wrong for
        /// this map.
        /// </summary>
        private void FindMap()
        {
            if (_img == null) return;
            Say("");
            Say("Scanning for map records (dims 2..64, both axes strictly ascending, whole record in range)...", MapUi.Warn);
            List<BoostFfLearn.Candidate> found;
            try { found = BoostFfLearn.FindMaps(_img, 8); }
            catch (Exception ex) { Say("Scan failed: " + ex.Message, MapUi.Bad); return; }

            if (found.Count == 0)
            {
                Say("No map record found anywhere in this file.", MapUi.Bad);
                Say("This build probably carries no FF map (V42 and earlier don't) -- flash one that does, or check the file.", MapUi.Dim);
                return;
            }
            // The first candidate is shown in the good colour because it is the one adopted below.
            foreach (BoostFfLearn.Candidate c in found)
                Say("   0x" + c.Base.ToString("X6") + "  " + c.NX + "x" + c.NY + "  " + c.Sets + " consecutive set(s)   boost " + c.XMin.ToString("0") + ".." + c.XMax.ToString("0") + " hPa   rpm " + c.YMin.ToString("0") + ".." + c.YMax.ToString("0"),
                    ReferenceEquals(c, found[0]) ? MapUi.Good : MapUi.Dim);

            BoostFfLearn.Candidate best = found[0];
            _txtBase.Text = "0x" + best.Base.ToString("X6");
            // Example: 5 sets limits Set to 0..4; Math.Max keeps the maximum at 0 if Sets were 0.
            _numSet.Maximum = Math.Max(0, best.Sets - 1);
            Say("Using 0x" + best.Base.ToString("X6") + " (" + best.Sets + " set(s), so Set is limited to 0.." + (best.Sets - 1) + ").", MapUi.Good);
            // Four or more consecutive sets is the test this window uses to accept the record as
            // the FF map; fewer gets the caution below.
            if (best.Sets >= 4)
            {
                if (best.Base != 0x560000)
                    Say("NOTE: that is not the usual 0x" + 0x560000.ToString("X6") + " -- this build moved the map.", MapUi.Warn);
            }
            else
            {
                Say("CAUTION: this does NOT look like the boost FF map. The addon writes FIVE consecutive sets and this has " + best.Sets + ". A flash contains many map-shaped records, so this is probably an unrelated OEM map.", MapUi.Bad);
                Say("If the build is V42 or earlier it has no FF map at all. Check the axes above against what you expect (boost 0..3500 hPa x rpm 0..8000) before you Analyse.", MapUi.Warn);
            }
            if (found.Count > 1)
                Say("Other candidates are listed above -- 0x" + 0x562000.ToString("X6") + " is the neighbouring linear map, not the FF map.", MapUi.Dim);

            // The base may have changed, so any result from an earlier base is no longer offered
            // for export.
            _btnApply.IsEnabled = _btnCsv.IsEnabled = _btnCopy.IsEnabled = false;
        }

        private async Task Run()
        {
            if (_img == null) return;
            int bas; if (!TryBase(out bas)) return;

            decimal? hi = _numRpmHi.Value, lo = _numRpmLo.Value;
            // The window check only runs when both spinners hold a value; equal or inverted bounds
            // are refused before any learning.
            if (hi != null && lo != null && hi <= lo) { Say("Learn window: max rpm must be above min rpm.", MapUi.Bad); return; }
            hi = _numBstHi.Value; lo = _numBstLo.Value;
            if (hi != null && lo != null && hi <= lo) { Say("Learn window: max boost must be above min boost.", MapUi.Bad); return; }

            BoostFfLearn.Options opt = new BoostFfLearn.Options
            {
                MapBase = bas,
                Set = (int)(_numSet.Value ?? 0),
                Rate = MapUi.D(_numRate),
                MinSupport = MapUi.D(_numSupport),
                MaxDPvds = MapUi.D(_numDpvds),
                MinRpm = MapUi.D(_numRpmLo),
                MaxRpm = MapUi.D(_numRpmHi),
                MinBoost = MapUi.D(_numBstLo),
                MaxBoost = MapUi.D(_numBstHi)
            };

            // Learn works on a clone, so a failure or refusal leaves _img exactly as loaded.
            byte[] image = (byte[])_img.Clone();
            BoostFfLearn.Result r;
            try { r = BoostFfLearn.Learn(image, _byName, _samples, opt); }
            catch (Exception ex) { Say("Analyse failed: " + ex.Message, MapUi.Bad); return; }

            if (!string.IsNullOrEmpty(r.Error))
            {
                Say("REFUSED: " + r.Error, MapUi.Bad);
                Say("Nothing was changed. Check the map set, and that this .bin is the boost-FF addon build.", MapUi.Dim);
                // A refused run also drops the previous result, so the table, heat map and exports
                // never show data from an older run.
                _res = null; _btnApply.IsEnabled = _btnCsv.IsEnabled = _btnCopy.IsEnabled = false;
                _cells.ItemsSource = null; _heatGrid.Clear();
                return;
            }

            // These three are stored together so that Apply writes exactly the record, image and
            // threshold the screen is showing.
            _res = r; _workImg = image; _minSupportUsed = opt.MinSupport;

            Say("");
            // The shown address assumes each set starts 1024 bytes after the previous one, so set
            // 2 at base 0x560000 prints 0x560800.
            Say("map set " + opt.Set + " @0x" + (opt.MapBase + opt.Set * BoostFfLearn.SetStride).ToString("X6") + "  " + r.Rec.NX + "x" + r.Rec.NY +
                "   log rows " + r.Total + "   addon channels " + (r.HaveAddon ? "PRESENT" : "ABSENT -> SEED mode"), MapUi.Warn);
            Say("learn window: rpm " + opt.MinRpm.ToString("0") + ".." + opt.MaxRpm.ToString("0") + ", boost " + opt.MinBoost.ToString("0") + ".." + opt.MaxBoost.ToString("0") + " hPa   (rpm from " + (r.RpmChannel ?? "NOTHING -- no rpm channel in this log") + ")", MapUi.Dim);
            Say("samples: " + r.Total + " total | " + r.Refine + " used to refine | " + r.Seed + " used to seed | skipped: " + r.OutOfWindow + " outside window, " + r.Clamped + " clamped, " + r.Transient + " transient");
            // Surface the silent-zero case: nothing used AND samples dropped.
            if (r.Refine + r.Seed == 0 && r.OutOfWindow > 0)
                Say("EVERY sample fell outside the learn window -- widen it, or press \"From log\" to fit it to this drive.", MapUi.Bad);
            // Turns the summary green only when at least one cell met the threshold.
            Say("cells with support >= " + opt.MinSupport.ToString("0.##") + ": " + r.CellsWithSupport + " of " + r.TotalCells + "   changed: " + r.CellsChanged + "   untouched: " + r.Untouched, r.CellsWithSupport > 0 ? MapUi.Good : MapUi.Warn);
            if (r.CellsWithSupport == 0)
                Say("No cell reached the support threshold -- nothing to apply. Drive the sites you want to learn, or lower Min support.", MapUi.Warn);

            _changed.Clear();
            List<string> grid = new List<string>();
            grid.Add(string.Format("{0,6} {1,9} {2,8} {3,8} {4,8} {5,8}", "rpm", "boost hPa", "old %", "new %", "delta %", "support"));
            foreach (BoostFfLearn.CellRow c in r.Rows)
            {
                // Invariant culture keeps the table's column widths stable. The delta format has
                // sign sections: 1.234 prints +1.23, -0.5 prints -0.50, and zero prints 0.00.
                grid.Add(string.Format(CultureInfo.InvariantCulture, "{0,6} {1,9} {2,8:0.00} {3,8:0.00} {4,8:+0.00;-0.00;0.00} {5,8:0.0}",
                    c.Rpm, c.BoostHpa, c.OldPct, c.NewPct, c.DeltaPct, c.Support));
                _changed[c.IY * r.Rec.NX + c.IX] = c;
            }
            _cells.ItemsSource = grid;

            UpdateLegend();
            RefreshHeat();

            Say("");
            Say("Heat map tab holds the full map as duty % -- press Copy map to paste it over the map in your editor.", MapUi.Warn);
            Say("Greyed italic cells are the ones with no evidence: their value is carried over unchanged.", MapUi.Dim);

            // CSV needs changed rows, Apply needs a supported cell, and Copy always has the full
            // map to copy.
            _btnCsv.IsEnabled = r.Rows.Count > 0;
            _btnCopy.IsEnabled = true;
            _btnApply.IsEnabled = r.CellsWithSupport > 0;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Scales a raw cell of the stored record to duty percent; a raw 32768 gives 50.00.
        /// </summary>
        private double Duty(int y, int x) { return _res.Rec.Data[y, x] * BoostFfLearn.DutyPerRaw; }

        /// <summary>
        /// Returns null for a cell that is not in Rows, which the heat map and tooltip treat as
        /// having no change.
        /// </summary>
        private BoostFfLearn.CellRow Changed(int y, int x)
        {
            BoostFfLearn.CellRow c;
            return _changed.TryGetValue(y * _res.Rec.NX + x, out c) ? c : null;
        }

        /// <summary>
        /// Draws the stored record in the mode the combo box selects. One pass finds the largest
        /// support and the duty range; the largest change comes from Rows. Each colour is scaled
        /// against those values.
        /// </summary>
        private void RefreshHeat()
        {
            if (_res?.Rec == null) { _heatGrid.Clear(); return; }
            BoostFfLearn.MapRecord rec = _res.Rec;
            int mode = _heat.SelectedIndex;

            // Taken from the changed rows only, so cells left unchanged never affect the red and
            // blue scale.
            double maxDelta = _res.Rows.Count == 0 ? 0 : _res.Rows.Max(c => Math.Abs(c.DeltaPct));
            double maxSup = 0, dLo = double.MaxValue, dHi = double.MinValue;
            for (int y = 0; y < rec.NY; y++)
                for (int x = 0; x < rec.NX; x++)
                {
                    if (_res.Support[y, x] > maxSup) maxSup = _res.Support[y, x];
                    double d = Duty(y, x);
                    if (d < dLo) dLo = d;
                    if (d > dHi) dHi = d;
                }
            Color neutral = Color.FromRgb(58, 58, 62);

            // Axis labels scale the raw axes: X by 0.078125, so a raw 12800 reads as 1000 hPa, and
            // Y by 0.5, so a raw 6000 reads as 3000 rpm.
            _heatGrid.Show("rpm \\ hPa",
                Enumerable.Range(0, rec.NX).Select(x => ((int)Math.Round(rec.XAxis[x] * BoostFfLearn.HpaPerRaw)).ToString()).ToList(),
                Enumerable.Range(0, rec.NY).Select(y => ((int)Math.Round(rec.YAxis[y] * BoostFfLearn.RpmPerRaw)).ToString()).ToList(),
                delegate(int y, int x) { return Duty(y, x).ToString("0.00", CultureInfo.InvariantCulture); },
                delegate(int y, int x)
                {
                    double s = _res.Support[y, x];
                    bool met = s >= _minSupportUsed;
                    BoostFfLearn.CellRow ch = Changed(y, x);
                    if (mode == 1)
                    {
                        // Change: blue<->red around neutral so a REDUCTION reads
                        // as blue and is unmistakable.
                        double t = maxDelta <= 0 ? 0 : (ch != null ? ch.DeltaPct : 0) / maxDelta;
                        Color c = t >= 0 ? MapUi.Lerp(neutral, Color.FromRgb(205, 60, 45), t) : MapUi.Lerp(neutral, Color.FromRgb(50, 95, 205), -t);
                        return (c, false, false);
                    }
                    if (mode == 2)
                    {
                        // sqrt so a few strong cells don't flatten the rest into uniform dark-green noise.
                        double t = maxSup <= 0 ? 0 : Math.Sqrt(Math.Min(1.0, s / maxSup));
                        return (MapUi.Lerp(neutral, Color.FromRgb(0, 145, 70), t), false, false);
                    }
                    // Duty is normalised over the map's own range, and a flat map gives 0
                    // everywhere. Cells below the stored threshold are blended 72 % toward neutral
                    // and both flags are set, which the log text describes as greyed italic.
                    Color col = MapUi.Heat(dHi > dLo ? (Duty(y, x) - dLo) / (dHi - dLo) : 0);
                    if (!met) col = MapUi.Lerp(col, neutral, 0.72);
                    return (col, !met, !met);
                },
                // The status fields have to say what the choropleth IS or the
                // three modes read identically.
                delegate(int y, int x)
                {
                    // The tooltip repeats the axis scaling used for the labels and states old, new
                    // and change only for cells that are in Rows.
                    BoostFfLearn.CellRow ch = Changed(y, x);
                    return (int)Math.Round(rec.YAxis[y] * BoostFfLearn.RpmPerRaw) + " rpm  x  " + (int)Math.Round(rec.XAxis[x] * BoostFfLearn.HpaPerRaw) + " hPa\n" +
                           (ch != null
                               ? "old " + ch.OldPct.ToString("0.00") + " %   new " + ch.NewPct.ToString("0.00") + " %   change " + ch.DeltaPct.ToString("+0.00;-0.00;0.00") + " %\n"
                               : "unchanged at " + Duty(y, x).ToString("0.00") + " % -- no evidence in this log\n") +
                           "support " + _res.Support[y, x].ToString("0.00") + (_res.Support[y, x] >= _minSupportUsed ? "  (met the threshold)" : "  (below Min support)");
                },
                cellW: 58);
        }

        /// <summary>
        /// Repeats the maximum calculations RefreshHeat uses, so the numbers in the legend match
        /// the colour scale.
        /// </summary>
        private void UpdateLegend()
        {
            if (_res?.Rec == null) { _legend.Text = "Analyse to fill the table."; return; }
            int mode = _heat.SelectedIndex;
            if (mode == 1)
            {
                double m = _res.Rows.Count == 0 ? 0 : _res.Rows.Max(c => Math.Abs(c.DeltaPct));
                _legend.Text = "cells show duty % - colour = change (blue -" + m.ToString("0.00") + " ... red +" + m.ToString("0.00") + " %)";
            }
            else if (mode == 2)
            {
                double m = 0;
                for (int y = 0; y < _res.Rec.NY; y++) for (int x = 0; x < _res.Rec.NX; x++) if (_res.Support[y, x] > m) m = _res.Support[y, x];
                _legend.Text = "cells show duty % - colour = data support (0 ... " + m.ToString("0.0") + ", threshold " + _minSupportUsed.ToString("0.##") + ")";
            }
            else _legend.Text = "cells show duty % - colour = duty - greyed italic = no evidence, value carried over";
        }

        /// <summary>
        /// Builds a tab-separated block with one line per rpm row. It can add a header row of hPa
        /// values and a leading rpm column, which starts with the corner label rpm\hPa.
        /// </summary>
        private async Task CopyMap(bool withAxes)
        {
            if (_res?.Rec == null) return;
            BoostFfLearn.MapRecord rec = _res.Rec;
            StringBuilder sb = new StringBuilder();
            if (withAxes)
            {
                sb.Append("rpm\\hPa");
                for (int x = 0; x < rec.NX; x++) sb.Append('\t').Append((int)Math.Round(rec.XAxis[x] * BoostFfLearn.HpaPerRaw));
                sb.AppendLine();
            }
            for (int y = 0; y < rec.NY; y++)
            {
                if (withAxes) sb.Append((int)Math.Round(rec.YAxis[y] * BoostFfLearn.RpmPerRaw)).Append('\t');
                for (int x = 0; x < rec.NX; x++)
                {
                    if (x > 0) sb.Append('\t');
                    // Current culture, unlike the on-screen table, so the pasted numbers use the
                    // user's own decimal separator.
                    sb.Append(Duty(y, x).ToString("0.00", CultureInfo.CurrentCulture));
                }
                sb.AppendLine();
            }
            try
            {
                await MapUi.Copy(this, sb.ToString());
                Say("Copied " + rec.NX + "x" + rec.NY + " cells as duty % (" + (withAxes ? "with axes" : "data only") + ") -- paste over the map in your editor.", MapUi.Good);
                // Only shown when some cells had no evidence, as a reminder that the block still
                // carries their existing values.
                if (_res.Untouched > 0)
                    Say("   " + _res.Untouched + " of those cells had no evidence and carry their existing value -- pasting the whole block keeps them as they were.", MapUi.Dim);
            }
            catch (Exception ex) { Say("Could not put the map on the clipboard: " + ex.Message, MapUi.Bad); }
        }

        /// <summary>
        /// Writes only the changed rows, separated by semicolons, and overwrites any existing file
        /// at the chosen path.
        /// </summary>
        private async Task SaveCsv()
        {
            if (_res == null || _res.Rows.Count == 0) return;
            string path = await MapUi.PickSave(this, "Save changed cells", "boost_ff_learn.csv", "csv");
            if (path == null) return;
            try
            {
                using (StreamWriter w = new StreamWriter(path, false))
                {
                    w.WriteLine("rpm;boost_hPa;old_%;new_%;delta_%;support");
                    // Rpm and BoostHpa use the default ToString, while the four numeric columns
                    // are invariant, so their decimals always use a point.
                    foreach (BoostFfLearn.CellRow c in _res.Rows)
                        w.WriteLine(string.Join(";", new string[] { c.Rpm.ToString(), c.BoostHpa.ToString(), c.OldPct.ToString(CultureInfo.InvariantCulture), c.NewPct.ToString(CultureInfo.InvariantCulture), c.DeltaPct.ToString(CultureInfo.InvariantCulture), c.Support.ToString(CultureInfo.InvariantCulture) }));
                }
                Say("wrote " + path, MapUi.Good);
            }
            catch (Exception ex) { Say("Could not write the CSV: " + ex.Message, MapUi.Bad); }
        }

        /// <summary>
        /// Writes the stored record into the working clone and saves it under a new name, leaving
        /// the opened file untouched. Example: a default name derived from stock.bin is
        /// stock_ffLearned.bin. The record is written before the dialog, so pressing Apply again
        /// writes the same record again.
        /// </summary>
        private async Task Apply()
        {
            if (_res?.Rec == null || _workImg == null) return;
            BoostFfLearn.WriteRecord(_workImg, _res.Rec);
            string def = _binPath == null ? "boost_ff_learned.bin"
                : Path.GetFileNameWithoutExtension(_binPath) + "_ffLearned" + Path.GetExtension(_binPath);
            string path = await MapUi.PickSave(this, "Save the refined image", def, "bin");
            if (path == null) { Say("Not saved.", MapUi.Dim); return; }
            try
            {
                File.WriteAllBytes(path, _workImg);
                Say("Saved: " + path, MapUi.Good);
                // Saving only copies the bytes; the checksum is left as Learn and WriteRecord left
                // it.
                Say("The checksum is NOT recalculated here -- run the Toolbox's checksum fix before flashing.", MapUi.Warn);
            }
            catch (Exception ex) { Say("Could not write the file: " + ex.Message, MapUi.Bad); }
        }

        /// <summary>
        /// Lays the given controls out in a horizontal row spaced 8 apart, and sets each control's
        /// own VerticalAlignment to centre.
        /// </summary>
        internal static StackPanel Row(params Control[] c)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (Control x in c) { x.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(x); }
            return p;
        }
    }
}
