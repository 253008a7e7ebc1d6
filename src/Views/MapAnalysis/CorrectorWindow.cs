/*
 * Hosts a window that corrects a calibration map from logged data in one of three modes picked by
 * the mode string: boost, lambda or ignition. The user puts the current map into three text boxes,
 * or fills them from a bin through a picker, and parses it into _map. After picking channels and
 * settings, Compute hands everything to BoostFf.Correct and caches the outcome in _result. Any
 * later setting change clears _result and recomputes silently, and the grid shows either the
 * parsed map or one of four result layers. The _suppress flag mutes event handlers while code
 * itself changes controls, and the corrected cells can go to the clipboard or into a new copy of
 * the loaded bin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Views.MapAnalysis;

// Boost / lambda / ignition correctors.
// mode: "boost" (closed loop -> boost FF map), "lambda" (trim -> fuel-factor map),
// "ign" (knock retard -> ignition map). Computation is in BoostFf.
internal sealed class CorrectorWindow : global::Avalonia.Controls.Window
{
    /// <summary>
    /// Any mode string other than "lambda" or "ign" gives the boost behaviour, because the Lambda
    /// and Ign checks below are the only branches.
    /// </summary>
    private readonly string _mode;
    private readonly string[] _names;
    /// <summary>
    /// One array per channel, at the same index as its name in _names; every array is meant to be
    /// sampled against _timeSec.
    /// </summary>
    private readonly double[][] _data;
    private readonly double[] _timeSec;
    /// <summary>
    /// Channel lookup by exact, case-sensitive name. Combo selections are resolved through it, so a
    /// selection that is not a channel name comes back as null from Chan.
    /// </summary>
    private readonly Dictionary<string, double[]> _byName;
    private bool Lambda => _mode == "lambda";
    private bool Ign => _mode == "ign";
    private readonly TextBox _xBox, _yBox, _dataBox;
    private readonly ComboBox _cbX, _cbY, _cbCl, _cbOl;
    private readonly ListBox _knock;
    private readonly CheckBox _posMag;
    private readonly ComboBox _combine;
    private readonly NumericUpDown _damp, _maxStep, _minW, _clScale, _minX, _minY, _slope, _maxDown, _maxUp;
    private readonly CheckBox _steady, _allowAdv;
    private readonly ComboBox _layer;
    private readonly Button _btnCopy, _btnCopyDelta, _btnWrite;
    private readonly TextBlock _stats;
    private readonly MapGridView _grid;
    /// <summary>
    /// The map parsed from the text boxes. Null until a parse succeeds, and every compute needs it.
    /// </summary>
    private BoostFf.Grid? _map;
    /// <summary>
    /// Cached correction for the current map and settings. Null means not yet computed or made
    /// stale by a change; EnsureResult only computes when this is null.
    /// </summary>
    private BoostFf.Result? _result;
    /// <summary>
    /// Set only by the bin picker. Together with _loadedBinPath it is what write-back needs to know
    /// where and how to store the cells.
    /// </summary>
    private MapPack.MapDef? _loadedDef;
    private string? _loadedBinPath;
    /// <summary>
    /// While true, setting and layer handlers return at once. This keeps defaults assigned in code,
    /// and the layer reset in DoParse, from starting a recompute.
    /// </summary>
    private bool _suppress;
    public CorrectorWindow(string mode, string[] names, double[][] data, double[] timeSec)
    {
        _mode = mode;
        // Null arguments become empty arrays, so the loops and ItemsSource lists below work
        // without null checks.
        _names = names ?? Array.Empty<string>();
        _data = data ?? Array.Empty<double[]>();
        _timeSec = timeSec;
        _byName = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // The loop stops at the shorter of the two arrays. If a name repeats, the first channel
        // with that name is kept and later ones cannot be reached by name.
        for (int i = 0; i < _names.Length && i < _data.Length; i++)
            if (!_byName.ContainsKey(_names[i])) _byName[_names[i]] = _data[i];
        Title = Ign ? "Ignition (knock -> timing) corrector" : Lambda ? "Lambda (fuel) corrector" : "Boost feed-forward corrector";
        Width = 1180; Height = 860; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _xBox = MapUi.Paste("X axis (a row of breakpoints)", 40);
        _yBox = MapUi.Paste("Y axis (a column of breakpoints)", 110);
        _dataBox = MapUi.Paste("Data (cells only)", 90);
        _cbX = new ComboBox(); _cbY = new ComboBox(); _cbCl = new ComboBox(); _cbOl = new ComboBox();
        _knock = new ListBox { SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle, Height = 120, FontSize = 11 };
        _posMag = new CheckBox { Content = "Retard logged as positive magnitude" };
        _combine = new ComboBox { ItemsSource = new[] { "worst", "avg" }, SelectedIndex = 0 };
        _damp = MapUi.Num(0, 100, 70); _maxStep = MapUi.Num(0, 100000, 20);
        _minW = MapUi.Num(0, 100000, 10); _clScale = MapUi.Num(-100000, 100000, 1, 4, 0.01M);
        _minX = MapUi.Num(-100000, 1000000, 0); _minY = MapUi.Num(-100000, 1000000, 0);
        _slope = MapUi.Num(0, 1000000, 3000); _maxDown = MapUi.Num(0, 100, 4, 2, 0.5M);
        _maxUp = MapUi.Num(0, 100, 1, 2, 0.5M);
        _steady = new CheckBox { Content = "Steady-state only, max |dY/dt|:", IsChecked = true };
        _allowAdv = new CheckBox { Content = "Allow advance, max / cell (deg):" };
        _layer = new ComboBox { ItemsSource = new[] { "Corrected map", "Delta (change)", "Mean closed-loop", "Coverage (samples)" }, SelectedIndex = 0, MinWidth = 170 };
        _btnCopy = new Button { Content = "Copy corrected map", IsEnabled = false };
        _btnCopyDelta = new Button { Content = "Copy delta", IsEnabled = false };
        _btnWrite = new Button { Content = "Write to bin...", IsEnabled = false };
        _stats = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Foreground = MapUi.Dim, Margin = new Thickness(0, 6, 0, 0) };
        _grid = new MapGridView();
        // From here until Preselect finishes, the default values and automatic selections fire
        // ValueChanged and SelectionChanged events. The flag makes those handlers do nothing.
        _suppress = true;
        // Lambda maps are factors near 1.0, so the step cap drops to 0.1 with three decimals. The
        // scale of 0.01 turns a logged trim of 2 % into a 0.02 factor change.
        if (Lambda) { _maxStep.Value = 0.1M; _maxStep.FormatString = "0.000"; _maxStep.Increment = 0.01M; _clScale.Value = 0.01M; }
        // Ignition defaults gate out samples below an X of 1500 and turn the steady-state filter
        // off, with its slope limit preset to 200 in case it is ticked.
        if (Ign) { _minX.Value = 1500; _steady.IsChecked = false; _slope.Value = 200; }
        BuildUi();
        Preselect();
        _suppress = false;
    }
    private ComboBox Combo(bool withNone = true)
    {
        var items = new List<string>(); if (withNone) items.Add("(none)"); items.AddRange(_names);
        return new ComboBox { ItemsSource = items, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
    }
    private void BuildUi()
    {
        // Index 0 of every channel combo is "(none)". The loops in Pick and PickLoose therefore
        // start at 1, so a hint can never select the placeholder.
        foreach (var cb in new[] { _cbX, _cbY, _cbCl, _cbOl })
        { cb.ItemsSource = new[] { "(none)" }.Concat(_names).ToList(); cb.SelectedIndex = 0; cb.HorizontalAlignment = HorizontalAlignment.Stretch; }
        _knock.ItemsSource = _names;
        var left = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 10, 0) };
        left.Children.Add(MapUi.Label("ECU detected from the log: " + EcuDetect.Detect(_names), true));
        left.Children.Add(MapUi.Label("1. The current map -- paste X axis, Y axis and data separately, or load it from a bin:", false));
        left.Children.Add(_xBox); left.Children.Add(_yBox); left.Children.Add(_dataBox);
        var binbtn = new Button { Content = "Load from bin..." }; binbtn.Click += async (_, _) => await OpenPicker();
        var parse = new Button { Content = "Parse" }; parse.Click += async (_, _) => await DoParse();
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4), Children = { binbtn, parse } });
        if (Ign)
        {
            left.Children.Add(MapUi.Label("2. Axis channels:", false));
            left.Children.Add(MapUi.Label("X axis (e.g. RPM)", true)); left.Children.Add(_cbX);
            left.Children.Add(MapUi.Label("Y axis (e.g. load / charge)", true)); left.Children.Add(_cbY);
            left.Children.Add(MapUi.Label("3. Knock-retard channel(s) -- tick the cylinders:", false));
            left.Children.Add(_knock); left.Children.Add(_posMag);
            left.Children.Add(MapUi.Row("Combine cylinders", _combine));
        }
        else
        {
            left.Children.Add(MapUi.Label("2. Map these to log channels:", false));
            left.Children.Add(MapUi.Label(Lambda ? "X axis (RPM)" : "X axis (e.g. RPM)", true)); left.Children.Add(_cbX);
            left.Children.Add(MapUi.Label(Lambda ? "Y axis (cyl air mass / load)" : "Y axis (e.g. boost setpoint)", true)); left.Children.Add(_cbY);
            left.Children.Add(MapUi.Label(Lambda ? "Lambda trim (fac_lam_out, %)" : "Closed-loop term (PID / I-term)", true)); left.Children.Add(_cbCl);
            if (!Lambda) { left.Children.Add(MapUi.Label("Open-loop / FF term (optional)", true)); left.Children.Add(_cbOl); }
        }
        left.Children.Add(MapUi.Label(Ign ? "4. Settings:" : "3. Correction settings:", false));
        left.Children.Add(MapUi.Row("Damping %", _damp));
        if (Ign)
        {
            left.Children.Add(MapUi.Row("Max retard / cell (deg)", _maxDown));
            left.Children.Add(_allowAdv); left.Children.Add(MapUi.Row("   max advance / cell (deg)", _maxUp));
        }
        else
        {
            left.Children.Add(MapUi.Row(Lambda ? "Max change / cell (factor)" : "Max change / cell", _maxStep));
            left.Children.Add(MapUi.Row(Lambda ? "Trim % -> factor scale" : "CL -> map-unit scale", _clScale));
        }
        left.Children.Add(MapUi.Row("Min samples / cell", _minW));
        left.Children.Add(MapUi.Row("Gate: min X (RPM)", _minX));
        left.Children.Add(MapUi.Row("Gate: min Y", _minY));
        left.Children.Add(_steady);
        left.Children.Add(MapUi.Row("   max |dY/dt|", _slope));
        // Every control that feeds the calculation goes to OnSettingChanged. The view combo is
        // handled apart, because changing the view must not recompute.
        foreach (var nu in new[] { _damp, _maxStep, _minW, _clScale, _minX, _minY, _slope, _maxDown, _maxUp }) nu.ValueChanged += (_, _) => OnSettingChanged();
        foreach (var cb in new[] { _steady, _allowAdv, _posMag }) cb.IsCheckedChanged += (_, _) => OnSettingChanged();
        foreach (var cb in new[] { _cbX, _cbY, _cbCl, _combine }) cb.SelectionChanged += (_, _) => OnSettingChanged();
        _knock.SelectionChanged += (_, _) => OnSettingChanged();
        var go = new Button { Content = "Compute correction", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
        go.Classes.Add("primary");
        go.Click += async (_, _) => await DoCompute();
        var help = new Button { Content = "?" }; help.Click += async (_, _) => await MapUi.Msg(this, Title ?? "Help", HelpText());
        left.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { go, help } });
        Grid.SetColumn(help, 1); help.Margin = new Thickness(0, 10, 0, 0);
        left.Children.Add(_stats);
        // Only the view changes here. OnLayerChange may try a silent compute, but it never throws
        // away an existing result.
        _layer.SelectionChanged += async (_, _) => await OnLayerChange();
        _btnCopy.Click += async (_, _) => await CopyTsv(false);
        _btnCopyDelta.Click += async (_, _) => await CopyTsv(true);
        _btnWrite.Click += async (_, _) => await WriteToBin();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8),
            Children = { new TextBlock { Text = "View:", VerticalAlignment = VerticalAlignment.Center }, _layer, _btnCopy, _btnCopyDelta, _btnWrite },
        };
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("400,*"), Margin = new Thickness(12) };
        var sv = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var right = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top); right.Children.Add(actions); right.Children.Add(_grid);
        Grid.SetColumn(right, 1);
        split.Children.Add(sv); split.Children.Add(right);
        Content = split;
    }
    private string HelpText()
    {
        if (Ign)
            return "Folds knock retard back into the ignition map: wherever the ECU pulled timing in steady running, the map is retarded by a damped share of the mean retard seen in that cell (bilinear, as the ECU reads the map).\n\nAdvance is only added if you allow it. Cells with too few samples are left alone. Iterate: apply, re-log, repeat until the retard disappears.";
        if (!Lambda)
            return "Folds the steady-state CLOSED-LOOP boost term back into the OPEN-LOOP (feed-forward / pilot) map so the PID has less to do.\n\nnew_cell = old_cell + damping x mean(closed-loop) over the samples that landed in that cell.\n\nX / Y channels must match what indexes your FF map; the closed-loop term must be in the map's units (use the scale if not). Damping below 100% and steady-state-only avoid chasing transients. Iterate: apply, re-log, repeat.";
        return "Folds the lambda controller's trim back into the fuel-factor map so the closed loop has less to do.\n\nnew_cell = old_cell + damping x mean(trim x scale). The log's trim is in %, the map is a ~1.0 factor, so 1% = 0.01.\n\nCells with too few samples are left alone. Iterate: apply, re-log, repeat.";
    }
    /// <summary>
    /// Returns true only for a whole-name, case-insensitive match. Callers use that to try exact
    /// known names before falling back to substring hints.
    /// </summary>
    private bool PickExactOnly(ComboBox cb, string name)
    {
        var items = (IList<string>)cb.ItemsSource!;
        for (int i = 0; i < items.Count; i++)
            if (string.Equals(items[i], name, StringComparison.OrdinalIgnoreCase)) { cb.SelectedIndex = i; return true; }
        return false;
    }
    /// <summary>
    /// The hint order sets the priority: the first hint that occurs in any channel name wins, even
    /// when a later hint would match an earlier channel. If nothing matches, the current selection
    /// is left as it was.
    /// </summary>
    private void Pick(ComboBox cb, string[] hints)
    {
        var items = (IList<string>)cb.ItemsSource!;
        foreach (var k in hints)
            for (int i = 1; i < items.Count; i++)
                if (items[i].Contains(k, StringComparison.OrdinalIgnoreCase)) { cb.SelectedIndex = i; return; }
    }
    /// <summary>
    /// Used for axis names that come from the bin picker: an exact match first, then the first
    /// channel whose name contains the axis name.
    /// </summary>
    private void PickLoose(ComboBox cb, string name)
    {
        if (PickExactOnly(cb, name)) return;
        var items = (IList<string>)cb.ItemsSource!;
        for (int i = 1; i < items.Count; i++)
            if (items[i].Contains(name, StringComparison.OrdinalIgnoreCase)) { cb.SelectedIndex = i; return; }
    }
    private void Preselect()
    {
        if (Ign)
        {
            // Each axis tries one or two exact channel names first. Only if none of them exists
            // does it fall back to the EcuDetect hint list.
            if (!PickExactOnly(_cbX, "n")) Pick(_cbX, EcuDetect.Rpm);
            if (!PickExactOnly(_cbY, "m_air_cyl_ign_1") && !PickExactOnly(_cbY, "m_air_cyl_pred")) Pick(_cbY, EcuDetect.Load);
            bool any = false;
            // Every channel shaped like an indexed per-cylinder knock array is ticked.
            for (int i = 0; i < _names.Length; i++)
                if (_names[i].StartsWith("iga_cyl_knk[", StringComparison.OrdinalIgnoreCase) && _names[i].EndsWith("]"))
                { _knock.SelectedItems.Add(_names[i]); any = true; }
            // With no indexed channels, the fallback ticks every name containing any of the
            // keywords. This can select more channels than there are cylinders, and the user
            // untoggles the extras.
            if (!any) for (int i = 0; i < _names.Length; i++)
                {
                    string ln = _names[i].ToLowerInvariant();
                    if (ln.Contains("knk") || ln.Contains("knock") || ln.Contains("zwk") || ln.Contains("klop")
                        || ln.Contains("dzw") || ln.Contains("retard") || (ln.Contains("iga") && ln.Contains("cyl")))
                        _knock.SelectedItems.Add(_names[i]);
                }
            return;
        }
        if (Lambda)
        {
            if (!PickExactOnly(_cbX, "n")) Pick(_cbX, EcuDetect.Rpm);
            if (!PickExactOnly(_cbY, "m_air_cyl_pred") && !PickExactOnly(_cbY, "m_air_cyl_ign_1")) Pick(_cbY, EcuDetect.LambdaY);
            if (!PickExactOnly(_cbCl, "fac_lam_out[0]")) Pick(_cbCl, EcuDetect.LambdaSrc);
            return;
        }
        if (!PickExactOnly(_cbX, "fac_1_put_ad")) Pick(_cbX, EcuDetect.BoostX);
        if (!PickExactOnly(_cbY, "fac_2_put_ad")) Pick(_cbY, EcuDetect.BoostY);
        if (!PickExactOnly(_cbCl, "fac_pow_put_ctl_i_rgl")) Pick(_cbCl, EcuDetect.BoostCl);
        // The open-loop combo gets no exact-name attempt. Its selection is never read by
        // EnsureResult, so it does not change the computed result.
        Pick(_cbOl, EcuDetect.BoostOl);
    }
    /// <summary>
    /// Returns null for "(none)", for an empty selection, or for any name not in _byName. Callers
    /// treat null as "channel not picked".
    /// </summary>
    private double[]? Chan(ComboBox cb)
    {
        var n = cb.SelectedItem as string;
        return n != null && _byName.TryGetValue(n, out var v) ? v : null;
    }
    private async Task OpenPicker()
    {
        var pick = new MapPickerWindow();
        // A cancelled dialog, or one that returns no grid, leaves the map, the bin path and the
        // definition exactly as they were.
        if (!await pick.ShowDialog<bool>(this) || pick.ResultGrid == null) return;
        FillFromGrid(pick.ResultGrid);
        _loadedDef = pick.ResultDef;
        _loadedBinPath = pick.ResultBinPath;
        _map = null; _result = null;
        _btnCopy.IsEnabled = _btnCopyDelta.IsEnabled = _btnWrite.IsEnabled = false;
        if (!string.IsNullOrEmpty(pick.XName)) PickLoose(_cbX, pick.XName!);
        if (!string.IsNullOrEmpty(pick.YName)) PickLoose(_cbY, pick.YName!);
        // The map is parsed quietly right after the boxes are filled, so a bad grid gives no
        // dialog. The stats line set after it replaces the parse message either way.
        await DoParse(quiet: true);
        _stats.Text = "Loaded " + pick.ResultName + "  (" + pick.ResultGrid.X.Length + "x" + pick.ResultGrid.Y.Length + ", " + pick.Ecu + ") from bin"
            + (string.IsNullOrEmpty(pick.ScaleSource) ? "" : "  -  scaling remembered from " + pick.ScaleSource)
            + " -- axes auto-picked. Now Compute.";
    }
    /// <summary>
    /// Writes the grid back as text that DoParse can read again: X as one tab-separated row, Y as
    /// one value per line, and the cells as lines of tab-separated values in Y-major order.
    /// Invariant formatting keeps '.' as the decimal point whatever the locale.
    /// </summary>
    private void FillFromGrid(BoostFf.Grid g)
    {
        _xBox.Text = string.Join("\t", g.X.Select(FormatInvariant));
        _yBox.Text = string.Join("\n", g.Y.Select(FormatInvariant));
        var sb = new StringBuilder();
        for (int y = 0; y < g.Y.Length; y++)
        {
            if (y > 0) sb.Append('\n');
            sb.Append(string.Join("\t", Enumerable.Range(0, g.X.Length).Select(x => FormatInvariant(g.V[y, x]))));
        }
        _dataBox.Text = sb.ToString();
    }
    private async Task DoParse(bool quiet = false)
    {
        double[] xs = BoostFf.ParseAxis(_xBox.Text ?? ""), ys = BoostFf.ParseAxis(_yBox.Text ?? "");
        // At least two breakpoints per axis are required. With quiet set, any failure returns
        // without a message and leaves the previous _map in place.
        if (xs.Length < 2 || ys.Length < 2) { if (!quiet) await MapUi.Msg(this, "Parse", "Paste the X axis and Y axis breakpoints (each a row or column of numbers)."); return; }
        // The parsed axes are passed in so the data block can be checked against them. The error
        // text tells the user the block must be xs.Length wide and ys.Length tall.
        var res = BoostFf.ParseGrid(_dataBox.Text ?? "", false, xs, ys, out var err);
        if (res == null) { if (!quiet) await MapUi.Msg(this, "Parse", "Couldn't parse the data:\n\n" + err + "\n\nThe Data block must be " + xs.Length + " wide x " + ys.Length + " tall (cells only, no axes)."); return; }
        // A new map makes any old correction meaningless, so the cache and the copy buttons are
        // cleared.
        _map = res; _result = null;
        if (!quiet) { _loadedDef = null; _loadedBinPath = null; }
        _btnCopy.IsEnabled = _btnCopyDelta.IsEnabled = _btnWrite.IsEnabled = false;
        // The view goes back to the plain map under _suppress, so OnLayerChange does not try to
        // compute against the new map.
        _suppress = true; _layer.SelectedIndex = 0; _suppress = false;
        RefreshGrid();
        _stats.Text = "Map parsed: " + res.NX + " x " + res.NY + " cells. Now pick channels and Compute.";
    }
    private async Task DoCompute() { if (await EnsureResult(interactive: true)) RefreshGrid(); }
    /// <summary>
    /// Computes once and caches. The interactive flag decides whether a missing input pops a
    /// message or just returns false, as the silent view-change and setting-change paths need.
    /// </summary>
    private async Task<bool> EnsureResult(bool interactive)
    {
        if (_result != null) return true;
        if (_map == null) { if (interactive) await MapUi.Msg(this, "Corrector", "Parse a map first (step 1)."); return false; }
        var X = Chan(_cbX); var Y = Chan(_cbY);
        if (X == null || Y == null) { if (interactive) await MapUi.Msg(this, "Corrector", "Pick the X axis and Y axis channels (step 2)."); return false; }
        var gate = new BoostFf.Gates { MinX = MapUi.D(_minX), MinY = MapUi.D(_minY), Steady = _steady.IsChecked == true, SteadyMaxSlope = MapUi.D(_slope) };
        // Damping is entered as a percentage, so the default 70 becomes a factor of 0.7 on the
        // mean correction.
        double damp = MapUi.D(_damp) / 100.0, minW = MapUi.D(_minW);
        string extra;
        if (Ign)
        {
            var cyls = new List<double[]>();
            foreach (var o in _knock.SelectedItems)
                if (o is string n && _byName.TryGetValue(n, out var v)) cyls.Add(v);
            if (cyls.Count == 0) { if (interactive) await MapUi.Msg(this, "Corrector", "Tick at least one knock-retard channel (step 3)."); return false; }
            // The sign is -1 when retard is logged as a positive magnitude and +1 otherwise.
            // CombineCyl gets it together with a flag that is true for "worst" and false for
            // "avg".
            double negSign = _posMag.IsChecked == true ? -1.0 : 1.0;
            double[] retard = BoostFf.CombineCyl(cyls, _combine.SelectedIndex == 0, negSign);
            // The retard limit is negated to act as the lower bound, so the default 4 gives -4.
            // The upper bound stays 0, meaning no advance, unless advance is ticked; with the
            // default 1 the allowed range per cell becomes -4 to +1.
            double maxDown = -MapUi.D(_maxDown), maxUp = _allowAdv.IsChecked == true ? MapUi.D(_maxUp) : 0;
            // Scale is fixed at 1.0 here: the combined retard is used in its logged units with no
            // user scale.
            _result = BoostFf.Correct(_map, X, Y, retard, _timeSec, 1.0, damp, minW, maxDown, maxUp, gate);
            extra = ", " + cyls.Count + " cyl " + (_combine.SelectedIndex == 0 ? "worst" : "avg") + (maxUp > 0 ? "  (bidirectional)" : "  (pull-only: timing only retarded)");
        }
        else
        {
            var cl = Chan(_cbCl);
            if (cl == null) { if (interactive) await MapUi.Msg(this, "Corrector", "Pick the closed-loop channel (step 2)."); return false; }
            double ms = MapUi.D(_maxStep);
            // Boost and lambda use a symmetric cap. A lambda max step of 0.1 limits each cell to
            // between -0.1 and +0.1, and the user scale converts the closed-loop term into map
            // units first.
            _result = BoostFf.Correct(_map, X, Y, cl, _timeSec, MapUi.D(_clScale), damp, minW, -ms, ms, gate);
            extra = "";
        }
        _btnCopy.IsEnabled = _btnCopyDelta.IsEnabled = true;
        // Write-back needs both the definition and the path from the bin picker. A map typed or
        // pasted in by hand can only be copied.
        _btnWrite.IsEnabled = _loadedDef != null && !string.IsNullOrEmpty(_loadedBinPath);
        int mature = 0;
        // A cell counts as having enough data when its sample weight reaches the same minimum
        // passed to Correct. For example, a 16 x 16 map with 40 such cells reports "40 / 256".
        for (int y = 0; y < _map.NY; y++)
            for (int x = 0; x < _map.NX; x++)
                if (_result.Weight[y, x] >= minW) mature++;
        _stats.Text = "Used " + _result.SamplesUsed + " / " + _result.SamplesTotal + " samples (" + _result.SamplesGated + " gated)" + extra + ".\n"
            + _result.CellsChanged + " cells changed, max change " + _result.MaxAbsDelta.ToString("0.##") + ".\n"
            + mature + " / " + (_map.NX * _map.NY) + " cells had enough data. Re-log and repeat to converge.";
        return true;
    }
    private async Task OnLayerChange()
    {
        if (_suppress) return;
        // Picking a result layer before Compute tries a silent compute. If inputs are still
        // missing, the hint below is shown and RefreshGrid falls back to the plain map.
        if (_layer.SelectedIndex > 0 && _result == null) await EnsureResult(interactive: false);
        if (_result == null && _layer.SelectedIndex > 0)
            _stats.Text = "\"" + (_layer.SelectedItem as string) + "\" appears once a correction is computed -- pick the channels and it fills in automatically.";
        RefreshGrid();
    }
    // Changing a setting after Compute invalidates the result and recomputes it,
    // so the figures always match what's on the form.
    private void OnSettingChanged()
    {
        if (_suppress) return;
        // Before any map, or before the first Compute, there is nothing to invalidate, so settings
        // can be changed freely without triggering work.
        if (_map == null) return;
        if (_result == null) return;   // nothing to invalidate yet -- the user's Compute is pending
        _result = null;
        // Fire-and-forget: the handler returns at once, and the recompute updates the grid and
        // stats when it finishes.
        _ = RecomputeAsync();
    }
    private async Task RecomputeAsync()
    {
        // Silent -- a refused change (channels removed, gate too tight) just ends up with
        // nothing to apply.
        await EnsureResult(false);
        RefreshGrid();
    }
    private void RefreshGrid()
    {
        if (_map == null) { _grid.Clear(); return; }
        var m = _map; int NX = m.NX, NY = m.NY;
        bool haveRes = _result != null;
        // Without a result the layer choice is ignored and the parsed map is shown, even if the
        // combo still names a result layer.
        int layer = haveRes ? _layer.SelectedIndex : 0;
        double[,] M = m.V;
        if (haveRes)
            M = layer == 0 ? _result!.Corrected.V : layer == 1 ? _result!.Delta : layer == 2 ? _result!.MeanCl : _result!.Weight;
        // Only delta and mean closed-loop can have either sign, so only they get the two-sided
        // colour scale.
        bool signed = haveRes && (layer == 1 || layer == 2);
        // Starting at a tiny positive value keeps the colour ratio finite when every cell is zero.
        double maxAbs = 1e-9;
        for (int y = 0; y < NY; y++) for (int x = 0; x < NX; x++) maxAbs = Math.Max(maxAbs, Math.Abs(M[y, x]));
        // The tooltip lambda captures this snapshot, so tooltips keep showing the figures the grid
        // was drawn from even after _result is cleared or replaced.
        var res = _result;
        _grid.Show("Y \\ X",
            m.X.Select(v => MapUi.Fmt(v, "0.#")).ToList(),
            m.Y.Select(v => MapUi.Fmt(v, "0.#")).ToList(),
            (y, x) => layer == 3 ? M[y, x].ToString("0") : (M[y, x] == Math.Floor(M[y, x]) ? M[y, x].ToString("0") : M[y, x].ToString("0.##", CultureInfo.InvariantCulture)),
            (y, x) => (CellColor(M[y, x], maxAbs, signed, layer == 3 && haveRes), false, false),
            (y, x) => res == null ? null
                : "delta " + res.Delta[y, x].ToString("0.###", CultureInfo.InvariantCulture)
                  + "   mean " + res.MeanCl[y, x].ToString("0.###", CultureInfo.InvariantCulture)
                  + "   samples " + res.Weight[y, x].ToString("0.#", CultureInfo.InvariantCulture),
            58);
    }
    /// <summary>
    /// The value is scaled to -1..1 against the grid's largest magnitude and blended from a neutral
    /// background toward a layer colour.
    /// </summary>
    private static Color CellColor(double v, double maxAbs, bool signed, bool coverage)
    {
        var bg = Color.FromRgb(60, 62, 66);
        if (maxAbs <= 0) return bg;
        double t = Math.Clamp(v / maxAbs, -1, 1);
        // Coverage uses the square root of the ratio so sparse cells still show. A cell with a
        // quarter of the busiest cell's samples is blended halfway toward green.
        if (coverage) return MapUi.Lerp(bg, Color.FromRgb(0, 145, 70), Math.Sqrt(Math.Abs(t)));
        if (!signed) return MapUi.Lerp(Color.FromRgb(58, 58, 62), Color.FromRgb(150, 120, 40), Math.Abs(t));
        // On the signed scale, negative values blend toward blue and positive ones toward red,
        // with the strength given by the magnitude of t.
        return !(t >= 0) ? MapUi.Lerp(bg, Color.FromRgb(50, 95, 205), -t) : MapUi.Lerp(bg, Color.FromRgb(205, 60, 45), t);
    }
    private async Task CopyTsv(bool delta)
    {
        if (_result == null || _map == null) return;
        // A delta copy is wrapped in a grid with the map's axes, so ToTsv gets the same shape as
        // the corrected map. Only values are copied, without axis labels.
        var data = delta ? new BoostFf.Grid { X = _map.X, Y = _map.Y, V = _result.Delta } : _result.Corrected;
        try { await MapUi.Copy(this, BoostFf.ToTsv(data, withNames: false)); _stats.Text = (delta ? "Delta" : "Corrected map") + " copied (values only -- paste into the map's data area in WinOLS)."; }
        catch (Exception e) { await MapUi.Msg(this, "Clipboard", "Clipboard error: " + e.Message); }
    }
    private async Task WriteToBin()
    {
        if (_result == null || _loadedDef == null || string.IsNullOrEmpty(_loadedBinPath))
        {
            await MapUi.Msg(this, "Write to bin", "Load the map from a bin (Load from bin...) and Compute first -- write-back needs the bin and the map's address and scaling.");
            return;
        }
        // The source bin is read from disk again on every write, and the cells are patched into
        // this in-memory copy. The file at _loadedBinPath is only overwritten if the user chooses
        // that same path to save.
        byte[]? bin; try { bin = File.ReadAllBytes(_loadedBinPath); } catch (Exception e) { await MapUi.Msg(this, "Write to bin", "Can't read the source bin:\n\n" + e.Message); return; }
        int wrote = MapPack.WriteMap(_loadedDef, bin, _result.Corrected);
        // A return of zero cells stops here, before the save dialog, so no unchanged copy is ever
        // saved.
        if (wrote == 0) { await MapUi.Msg(this, "Write to bin", "Nothing written (address out of range, or empty map)."); return; }
        // The default file name is the source name plus "_corrected.bin". Cancelling the dialog
        // returns null and discards the patched bytes.
        string? outPath = await MapUi.PickSave(this, "Save the corrected bin", Path.GetFileNameWithoutExtension(_loadedBinPath) + "_corrected.bin", "bin");
        if (outPath == null) return;
        try { File.WriteAllBytes(outPath, bin); }
        catch (Exception e) { await MapUi.Msg(this, "Write to bin", "Save failed:\n\n" + e.Message); return; }
        // Only map bytes are changed. Any checksum the image holds is not updated, so the user is
        // warned to recalculate it before flashing.
        _stats.Text = "Wrote " + wrote + " cells to " + Path.GetFileName(outPath) + "  --  RE-CHECKSUM before flashing.";
        await MapUi.Msg(this, "Corrected map written", "Wrote " + wrote + " cells of \"" + _loadedDef.Name + "\" into:\n\n" + outPath
            + "\n\nThis writes raw map values only. You MUST re-apply the ECU checksums (WinOLS Checksum, or your checksum tool) before flashing, or the ECU will reject the file.");
    }
    /// <summary>
    /// The default double formatting gives the shortest text that reads back to the same value, so
    /// the text boxes keep full precision for the parser.
    /// </summary>
    internal static string FormatInvariant(double v) => v.ToString(CultureInfo.InvariantCulture);
}
