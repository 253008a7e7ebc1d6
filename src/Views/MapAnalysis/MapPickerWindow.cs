/*
 * Lets the user choose one calibration map from a parsed definition and read it from a flash image
 * into a BoostFf.Grid. Choosing a definition fills the catalogue _cat through LoadDef. Filter then
 * narrows it into _shown, whose order matches the list rows, so a selected index maps straight
 * back to a MapDef. The bin bytes are read once by EnsureBin and shared by A2L parsing and DoLoad.
 * DoLoad may swap in remembered scaling for a compact CSV, checks both axes with Mono, and asks
 * before loading doubtful results. It then fills the public output fields and closes with true,
 * while Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views.MapAnalysis;

// Picks a map and builds a BoostFf.Grid to edit. Load a definition -- either a WinOLS CSV map-pack
// or an ASAM MCD-2 MC .a2l -- plus a bin file; an .a2l on its own carries no values so it still needs the bin.
// Search by name / unit / comment, pick a map, Load.
internal sealed class MapPickerWindow : Window
{
    readonly TextBox _defPath, _binPath, _search;
    readonly TextBlock _info;
    readonly ListBox _list;

    // Outputs:
    public BoostFf.Grid? ResultGrid;
    /// <summary>
    /// These outputs, together with ResultGrid, are assigned by DoLoad only right before
    /// Close(true); ScaleSource stays empty unless remembered scaling was adopted, and Ecu is set
    /// each time a definition loads.
    /// </summary>
    public string XName = "", YName = "", ResultName = "", Ecu = "", ScaleSource = "";
    public MapPack.MapDef? ResultDef;
    public string ResultBinPath = "";

    /// <summary>
    /// _cat is the whole parsed catalogue; _shown is the filtered subset, kept index-aligned with
    /// the list rows so SelectedIndex indexes it directly.
    /// </summary>
    List<MapPack.MapDef> _cat = new(), _shown = new();
    /// <summary>
    /// Null means the bin has not been read yet; BrowseBin resets it so a newly chosen file is read
    /// again.
    /// </summary>
    byte[]? _bin;
    string? _binFile;
    /// <summary>
    /// Format tag: set to "a2l" here, otherwise written back by MapPack.ParseCsv through ref, and
    /// compared against "damos" and "compact" below.
    /// </summary>
    string _fmt = "";
    /// <summary>
    /// Base reported by A2lMaps.Parse; it is used only in the status text.
    /// </summary>
    long _a2lBase;

    public MapPickerWindow()
    {
        Title = "Load map from definition + bin";
        Width = 760; Height = 600; MinWidth = 560; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _defPath = new TextBox { Watermark = "Definition: WinOLS CSV map-pack or .a2l" };
        _binPath = new TextBox { Watermark = "Bin file (an .a2l also needs it to locate the maps)" };
        _search = new TextBox { Watermark = "Search maps (type 16x16, a name, a unit...)" };
        var defBrowse = new Button { Content = "Browse..." };
        defBrowse.Click += async (_, _) => await BrowseDef();
        var binBrowse = new Button { Content = "Browse..." };
        binBrowse.Click += async (_, _) => await BrowseBin();
        var loadBtn = new Button { Content = "Load", MinWidth = 90 };
        loadBtn.Click += async (_, _) => await DoLoad();
        var cancelBtn = new Button { Content = "Cancel", MinWidth = 90 };
        cancelBtn.Click += (_, _) => Close(false);

        _list = new ListBox();
        // Selecting shows details, and double-tapping runs the same DoLoad as the Load button.
        _list.SelectionChanged += (_, _) => ShowInfo();
        _list.DoubleTapped += async (_, _) => await DoLoad();
        _list.FontFamily = new FontFamily("Menlo,Cascadia Code,Consolas,monospace");
        _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MapUi.Dim, MinHeight = 40 };
        _search.TextChanged += (_, _) => Filter();

        var defRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 8 };
        defRow.Children.Add(_defPath);
        Grid.SetColumn(defBrowse, 1);
        defRow.Children.Add(defBrowse);

        var binRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 8 };
        binRow.Children.Add(_binPath);
        Grid.SetColumn(binBrowse, 1);
        binRow.Children.Add(binBrowse);

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { loadBtn, cancelBtn },
        };

        var top = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                MapUi.Label("Definition (WinOLS CSV map-pack, or .a2l):", true),
                defRow,
                MapUi.Label("Bin file (required; an .a2l also needs it to locate the maps):", true),
                binRow,
                _search,
            },
        };

        var bottom = new StackPanel
        {
            Spacing = 8,
            Children = { _info, btnRow },
            Margin = new Thickness(0, 8, 0, 0),
        };

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        // Added last, so the DockPanel gives the list whatever space the top and bottom panels
        // leave.
        root.Children.Add(new Border { Child = _list, Margin = new Thickness(0, 8, 0, 0) });
        Content = root;
    }

    /// <summary>
    /// A cancelled picker returns null and leaves everything unchanged; otherwise the definition is
    /// parsed at once.
    /// </summary>
    async Task BrowseDef() { var f = await MapUi.PickOpen(this, "Pick a map definition (CSV or A2L)", "Map def (CSV map-pack / A2L)", "*.csv", "*.a2l"); if (f != null) { _defPath.Text = f; LoadDef(f); } }
    /// <summary>
    /// Clearing _bin makes EnsureBin read the new file; an .a2l already entered is then parsed
    /// again, because A2L parsing needs the bin and may have been refused or done against the
    /// previous one.
    /// </summary>
    async Task BrowseBin() { var f = await MapUi.PickOpen(this, "Pick the bin", "Bin / flash", "*.bin", "*.ori", "*.mod", "*.frf", "*.bdc"); if (f == null) return; _binPath.Text = f; _bin = null; if (EnsureBin() && (_defPath.Text ?? "").ToLowerInvariant().EndsWith(".a2l") && File.Exists(_defPath.Text)) LoadDef(_defPath.Text); }

    // Read the bin once, lazily.
    bool EnsureBin()
    {
        // Returns false quietly when the path is empty or missing; a read failure also gives false
        // and leaves _bin null, so the next call tries again.
        if (_bin != null && _binFile == _binPath.Text) return true; _bin = null; if (string.IsNullOrEmpty(_binPath.Text) || !File.Exists(_binPath.Text)) return false;
        try { _bin = File.ReadAllBytes(_binPath.Text); _binFile = _binPath.Text; return true; } catch { return false; }
    }

    void LoadDef(string path)
    {
        // The format is chosen only by a case-insensitive .a2l extension; anything else goes to
        // the CSV parser.
        bool isA2l = path.ToLowerInvariant().EndsWith(".a2l");
        try
        {
            if (isA2l)
            {
                if (!EnsureBin()) { _info.Text = "An A2L needs the bin to locate the maps -- pick the bin first."; return; }
                _info.Text = "Parsing A2L...";                       // big files can take a beat
                // The base address comes back through the first out parameter; the second out
                // value is discarded.
                _cat = A2lMaps.Parse(path, _bin!, out _a2lBase, out _);
                _fmt = "a2l";
            }
            else _cat = MapPack.ParseCsv(path, ref _fmt);
        }
        catch (Exception ex) { _info.Text = "Couldn't read the definition: " + ex.Message; return; }
        // Reached only when parsing succeeded, so after a failure _cat and the list keep the
        // previous definition.
        Filter();
        Ecu = DetectEcu();
        // Turns the format tag into a display name; an unknown tag is shown as it stands.
        string fmtName = _fmt == "a2l" ? "A2L" : _fmt == "damos" ? "DAMOS CSV" : _fmt == "compact" ? "compact CSV" : _fmt;
        string baseTxt = _fmt == "a2l" ? "  -  base 0x" + _a2lBase.ToString("X") : "";
        string scaleTxt;
        // Only A2L and damos definitions carry scaling worth remembering; it is stored under the
        // definition's file name without extension, so ecu.a2l gives the key ecu.
        if (_fmt == "a2l" || _fmt == "damos")
        {
            // Remember this definition's declared scaling per map -- a compact CSV doesn't carry it.
            int n = MapScaleMemory.Remember(Path.GetFileNameWithoutExtension(_defPath.Text ?? ""), _cat);
            scaleTxt = "  -  scaled  -  remembered " + n + " maps for reuse";
        }
        else scaleTxt = "  -  ADDRESS-ONLY" + (MapScaleMemory.Count() > 0
            ? " (will reuse remembered scaling where known)"
            : ": values RAW -- load an .a2l once to remember scaling");
        _info.Text = Ecu + " detected  -  " + fmtName + "  -  " + _cat.Count + " maps" + baseTxt + scaleTxt + ".  Search and pick a map.";
    }

    // ECU family from a sample of map/axis names -- A2L names are often the technical id and
    // CSV maps usually carry an axis name, so sample both.
    string DetectEcu()
    {
        // Samples at most the first 4000 maps, adding each non-empty map, X-axis and Y-axis name,
        // so 4000 maps yield up to 12000 names.
        var names = new List<string>();
        int take = Math.Min(_cat.Count, 4000);
        for (int i = 0; i < take; i++)
        {
            var m = _cat[i];
            if (!string.IsNullOrEmpty(m.Name)) names.Add(m.Name); if (m.X != null && !string.IsNullOrEmpty(m.X.Name)) names.Add(m.X.Name); if (m.Y != null && !string.IsNullOrEmpty(m.Y.Name)) names.Add(m.Y.Name);
        }
        return EcuDetect.Detect(names.ToArray());
    }

    void Filter()
    {
        // Splits on whitespace into lowercase tokens; an empty search gives no tokens, and All
        // over no tokens is true, so every map is shown.
        var toks = (_search.Text ?? "").Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        _shown = new();
        var rows = new List<string>();
        foreach (var m in _cat)
        {
            // This row text is both displayed and searched, for example "16x16  Name", so typing
            // 16x16 matches by size.
            string row = m.Cols + "x" + m.Rows + "  " + m.Name;
            // Every token must match (AND), but each token may match the row, the comment or the
            // unit.
            bool ok = toks.All(t => row.Contains(t, StringComparison.OrdinalIgnoreCase)
                || (m.Comment ?? "").Contains(t, StringComparison.OrdinalIgnoreCase) || (m.Unit ?? "").Contains(t, StringComparison.OrdinalIgnoreCase));
            if (!ok) continue;
            _shown.Add(m); rows.Add(row);
            // Stops at 4000 shown rows; later matches stay hidden until the search narrows.
            if (_shown.Count >= 4000) break;
        }
        // A fresh list is assigned each time, keeping rows and _shown index-aligned.
        _list.ItemsSource = rows;
    }

    void ShowInfo()
    {
        // Ignores out-of-range indices, including -1 when nothing is selected.
        int i = _list.SelectedIndex; if (i < 0 || i >= _shown.Count) return;
        var m = _shown[i];
        // A negative address prints as ?. The formula appears only when the factor differs from 1
        // or the offset from 0 by more than 1e-9. For example, factor 0.1 and offset -40 give phys
        // = raw*0.1-40, because + is added only for non-negative offsets.
        _info.Text = m.Name + "   " + m.Cols + "x" + m.Rows + "   @0x" + (m.Addr >= 0 ? m.Addr.ToString("X") : "?")
            + (Math.Abs(m.Factor - 1) > 1e-9 || Math.Abs(m.Offset) > 1e-9 ? "   phys = raw*" + m.Factor + (m.Offset >= 0 ? "+" : "") + m.Offset : "")
            + (string.IsNullOrEmpty(m.Unit) ? "" : " " + m.Unit)
            + (m.X != null && !string.IsNullOrEmpty(m.X.Name) ? "   X=" + m.X.Name : "")
            + (m.Y != null && !string.IsNullOrEmpty(m.Y.Name) ? " Y=" + m.Y.Name : "");
    }

    async Task DoLoad()
    {
        int i = _list.SelectedIndex; if (i < 0 || i >= _shown.Count) { _info.Text = "Pick a map from the list."; return; }
        var m = _shown[i];
        // The address check runs before the bin is read, so a map without an address never causes
        // file access.
        if (!m.HasAddr) { _info.Text = "That map has no address in the definition."; return; }
        if (!EnsureBin()) { _info.Text = "Pick the bin file first."; return; }

        // A compact CSV carries no scaling at all, so it would show raw bytes with index axes. Reuse the
        // scaling a WinOLS definition declared for the same map, and verify it against the bin.
        ScaleSource = "";
        // Work proceeds on a copy, so the catalogue entry keeps its own scaling whatever a trial
        // assigns.
        var pick = Copy(m);
        // Remembered scaling is tried only for compact CSVs whose map still has identity scaling:
        // factor 1 and offset 0 within 1e-12.
        if (_fmt == "compact" && Math.Abs(pick.Factor - 1) < 1e-12 && Math.Abs(pick.Offset) < 1e-12)
        {
            // Candidates are tried in the order returned, and the first whose read gives monotonic
            // X and Y axes is adopted.
            var candidates = MapScaleMemory.LookupAll(pick.Name);
            bool adopted = false;
            foreach (var cand in candidates)
            {
                var src = cand.Def;
                // Each trial starts from a fresh copy of pick, so a rejected candidate leaves none
                // of its fields behind.
                var trial = Copy(pick);
                trial.Org = src.Org; trial.Signed = src.Signed; trial.Factor = src.Factor; trial.Offset = src.Offset;
                trial.ColMajor = src.ColMajor;
                // Dimensions come from the candidate only when it has more than one column or row;
                // otherwise the CSV's own size stays.
                if (src.Cols > 1) trial.Cols = src.Cols;
                if (src.Rows > 1) trial.Rows = src.Rows;
                trial.X = src.X; trial.Y = src.Y;                 // remembered physical axes
                try
                {
                    var tg = MapPack.ReadMap(trial, _bin!);
                    if (Mono(tg.X) && Mono(tg.Y))
                    {
                        pick = trial;
                        // Records the profile, plus the remembered map's name when it differs from
                        // the picked one.
                        ScaleSource = cand.Profile + (src.Name != pick.Name ? " (~ " + src.Name + ")" : "");
                        adopted = true;
                        break;
                    }
                }
                catch { /* this candidate didn't fit this bin's mapping -- try the next */ }
            }
            if (!adopted)
            {
                // Say which case: nothing was remembered for this map at all, vs candidates existed but
                // none fit this bin.
                string why = candidates.Count == 0
                    ? "there's no remembered scaling for \"" + pick.Name + "\""
                    : "none of the " + candidates.Count + " remembered scaling candidate(s) fit this bin (axes non-monotonic) -- likely a DIFFERENT software version";
                bool keepRaw = await MapUi.Ask(this, "Scaling not available for this bin",
                    "This compact CSV has no scaling and " + why + ".\n\n" +
                    "Load THIS bin's matching .a2l (Browse... on the Definition line) for correct values and axes.\n\n" +
                    "Load RAW anyway (values 0-255, axes by index)?", "Yes", "No");
                // Declining leaves the dialog open with no outputs set; accepting reads pick with
                // identity scaling, giving raw values.
                if (!keepRaw) return;
            }
        }

        BoostFf.Grid g;
        // Any reader exception goes to the status line and the dialog stays open.
        try { g = MapPack.ReadMap(pick, _bin!); }
        catch (Exception ex) { _info.Text = "Couldn't read the map from the bin: " + ex.Message; return; }

        // Axes must be monotonic. If not, the BIN almost certainly doesn't match this definition / A2L -- a
        // different software version, or the wrong map pointed to. Warn before loading it.
        if (!Mono(g.X) || !Mono(g.Y))
        {
            // Reports the first failing axis, with X taking precedence, and shows its first six
            // values.
            string prob = (!Mono(g.X) ? "X" : "Y") + " axis = " + Preview(!Mono(g.X) ? g.X : g.Y);
            bool load = await MapUi.Ask(this, "Axes don't look right",
                "The axes for \"" + pick.Name + "\" came out NON-MONOTONIC (" + prob + ").\n\nThat almost always means the BIN doesn't match this definition / A2L (a DIFFERENT software version), or it's the wrong map.\n\nLoad THIS bin's matching .a2l, and make sure the bin is the same software.\n\nLoad it anyway?", "Yes", "No");
            if (!load) return;
        }
        // Outputs are set only after every check has passed or been overridden; a missing axis
        // gives an empty name.
        ResultGrid = g; XName = pick.X != null ? pick.X.Name : ""; YName = pick.Y != null ? pick.Y.Name : ""; ResultName = pick.Name; ResultDef = pick; ResultBinPath = _binPath.Text;
        Close(true);
    }

    static bool Mono(double[] a)
    {
        if (a == null || a.Length < 2) return true;                 // <2 = no usable axis
        // The direction comes from comparing the last value with the first, and every step must
        // strictly follow it. So 0 10 10 20 fails at the repeated 10, and 30 20 10 passes as
        // decreasing.
        bool inc = a[^1] >= a[0];
        for (int i = 1; i < a.Length; i++) if ((inc && a[i] <= a[i - 1]) || (!inc && a[i] >= a[i - 1])) return false;
        return true;
    }
    /// <summary>
    /// Shows at most six values formatted by MapUi.Fmt, adding ... when there are more; null or
    /// empty gives (empty).
    /// </summary>
    static string Preview(double[] a) => a == null || a.Length == 0 ? "(empty)" : string.Join(" ", a.Take(6).Select(v => MapUi.Fmt(v, "0.###"))) + (a.Length > 6 ? " ..." : "");

    /// <summary>
    /// Copies each listed field one by one into a new MapDef, which DoLoad's trials can overwrite
    /// without touching the source.
    /// </summary>
    static MapPack.MapDef Copy(MapPack.MapDef s) => new MapPack.MapDef
    {
        Name = s.Name, IdName = s.IdName, Comment = s.Comment, Unit = s.Unit,
        Cols = s.Cols, Rows = s.Rows, Addr = s.Addr, Org = s.Org, Signed = s.Signed, ColMajor = s.ColMajor,
        Factor = s.Factor, Offset = s.Offset, X = s.X, Y = s.Y,
    };
}
