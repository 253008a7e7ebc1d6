/*
 * Drives the editor row for one calibration map, from building its cell grid and axis headers out
 * of the parsed grid state to turning the user's draft into a customisation request. The row
 * offers up to four operations (Set, Shift, Scale, Edit cells). They share one text box and one
 * grid of cells, and switching operation clears both. Program-driven writes are wrapped in the
 * inherited Suppress flag, so the change handlers (OnTextChanged, OnCellEdited,
 * OnSelectionChanged) react only to the user, and every real change is announced through
 * Owner.OnGenericEdited. AddToRequest translates the draft into Set, Shift, Scale or SetCells
 * calls plus an optional Mask, and AfterPreview writes the preview result back into the cells.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class MapRowVm : GenericRowVm
{
    /// <summary>
    /// Map metadata taken from param.Map: the source of the supported operations, cell and mask
    /// permissions, and the fallback axis labels and units.
    /// </summary>
    private readonly CustomisationMapInfo _mi;
    /// <summary>
    /// Never null after construction, because a zero-filled grid of the catalogue's shape takes the
    /// place of a missing one.
    /// </summary>
    private readonly MapGridState _grid;
    /// <summary>
    /// Cells in row-major order, index r * Cols + c, matching _grid.Values, StockValues and the
    /// arrays sent in requests.
    /// </summary>
    private readonly List<MapCellVm> _cells = new();
    /// <summary>
    /// Fixed at construction; gates the Edit cells operation, pasting, and restoring factory values
    /// cell by cell.
    /// </summary>
    private readonly bool _canCells;
    private readonly bool _canMask;
    /// <summary>
    /// Assigned only when stock values exist, so a map without stock values never offers the
    /// Factory chip.
    /// </summary>
    private readonly bool _canFactory;
    /// <summary>
    /// The file value formatted by the parameter, or empty when the state has no single value;
    /// ClearEdits restores it as the Set draft.
    /// </summary>
    private readonly string _initialScalarText;
    /// <summary>
    /// Compared by reference, because the Factory chip and the reset chip both carry NaN as their
    /// value.
    /// </summary>
    private PresetChip? _factoryChip;
    /// <summary>
    /// True only after the scalar text was typed, nudged or picked from a chip; OnSelectionChanged
    /// uses it to decide whether a selection change must re-announce the row.
    /// </summary>
    private bool _scalarTouched;

    /// <summary>
    /// The constructor writes the backing field directly, so no change notifications fire during
    /// construction; afterwards it changes only through SetOp.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowScalarEditor))]
    [NotifyPropertyChangedFor(nameof(ShowCellEditor))]
    [NotifyPropertyChangedFor(nameof(ShowCellSelect))]
    [NotifyPropertyChangedFor(nameof(ShowCellReadOnly))]
    [NotifyPropertyChangedFor(nameof(ShowGridTools))]
    [NotifyPropertyChangedFor(nameof(ShowMaskHint))]
    [NotifyPropertyChangedFor(nameof(ValueUnit))]
    private CustomisationOperation _op;

    /// <summary>
    /// How many cells are ticked, observable. <see cref="MaskHint"/> counted the ticks itself and
    /// was re-evaluated only on other changes, so it still said "tap cells ..." after cells had
    /// been ticked until something else happened to invalidate it. The same shape as
    /// NativeArrayRowVm.SelectedCount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaskHint), nameof(HasSelection))]
    private int _selectedCount;

    public int Rows { get; }
    public int Cols { get; }
    /// <summary>
    /// IsScalar and HasGrid exclude each other, and both are false for a 0-cell shape.
    /// </summary>
    public bool IsScalar { get; }
    public bool HasGrid { get; }
    public string Unit => Param.Unit;

    /// <summary>
    /// Unit shown beside the value entry. A percentage scales by definition, so the explanatory
    /// text already in the field ("e.g. 90") says what the number means.
    /// </summary>
    public string ValueUnit => Op == CustomisationOperation.Scale ? "%" : Param.Unit;
    public string ShapeText { get; }
    public IReadOnlyList<MapCellVm> Cells => _cells;
    public ObservableCollection<MapOpVm> Ops { get; } = new();
    public ObservableCollection<PresetChip> Chips { get; } = new();
    public bool HasSeveralOps => Ops.Count > 1;

    /// <summary>The row-index column on the left; zero width when the map has no row axis.</summary>
    public double RowHeaderWidth { get; }
    /// <summary>The axis legend above the grid, combining both axes: "columns: Max speed [km/h]   ·   rows: Gear".</summary>
    public string AxisTitle { get; }
    public bool HasAxisTitle => AxisTitle.Length > 0;
    public string OrientationNote { get; }
    public bool HasOrientationNote => OrientationNote.Length > 0;
    public bool HasGridMessage => GridMessage.Length > 0;
    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// Visibility example for a 4 × 6 map with masks allowed: under Shift the grid is selectable
    /// (ShowCellSelect), under Edit cells it is editable, and without masks it is read-only outside
    /// Edit cells.
    /// </summary>
    public bool ShowScalarEditor => Op != CustomisationOperation.EditCells;
    public bool ShowCellEditor => HasGrid && Op == CustomisationOperation.EditCells;
    public bool ShowCellSelect => HasGrid && Op != CustomisationOperation.EditCells && _canMask;
    public bool ShowCellReadOnly => HasGrid && !ShowCellEditor && !ShowCellSelect;
    public bool ShowGridTools => ShowCellEditor;
    public bool ShowMaskHint => ShowCellSelect;

    /// <summary>
    /// With one cell ticked this reads "1 cell selected - only these change.", and with seven
    /// ticked it reads "7 cells selected - only these change.".
    /// </summary>
    public string MaskHint => SelectedCount == 0
        ? "Tap cells to restrict the change to a region. Nothing selected = the whole map."
        : SelectedCount.ToString() + (SelectedCount == 1 ? " cell selected" : " cells selected") + " - only these change.";

    public ObservableCollection<MapGridRowVm> GridRows { get; } = new();
    public ObservableCollection<string> ColumnHeaders { get; } = new();

    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _placeholder = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGridMessage))]
    private string _gridMessage = "";

    /// <summary>
    /// Only user typing reaches past the Suppress check; it marks both the scalar draft and the row
    /// as touched and announces the edit.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        if (Suppress) return;
        _scalarTouched = true;
        Touched = true;
        Owner.OnGenericEdited(this);
    }

    public MapRowVm(FlashCustomisationsViewModel owner, CustomisationParam param, ParamState state)
        : base(owner, param, state, param.Map.HelpShort, param.Map.HelpLong,
               param.Map.RiskClass, param.Map.RiskText, param.Map.Verification)
    {
        _mi = param.Map;
        // A parameter can be in the catalogue without the binary region having been found in this
        // file (state.Grid == null), which previously threw a NullReferenceException into the view.
        _grid = state.Grid ?? new MapGridState
        {
            Rows = _mi.Rows,
            Cols = _mi.Cols,
            Values = new double[_mi.Rows * _mi.Cols],
            Raw = new int[_mi.Rows * _mi.Cols],
        };
        Rows = _grid.Rows;
        Cols = _grid.Cols;
        IsScalar = Rows * Cols == 1;
        HasGrid = Rows * Cols > 1;
        // Cell editing needs a real grid, a catalogue flag and support for the EditCells
        // operation, all three.
        _canCells = HasGrid && _mi.CellsEditable && _mi.SupportsOp(CustomisationOperation.EditCells);
        _canMask = HasGrid && _mi.MasksAllowed;
        // Example: a 1 × 8 map gives "8 values · " plus the dtype, a 4 × 6 map gives "4 × 6 cells
        // · " plus the dtype, and a 1 × 1 map gives just "single value".
        ShapeText = IsScalar ? "single value"
                    : (Rows == 1 ? $"{Cols} values" : $"{Rows} × {Cols} cells") + " · " + _mi.Dtype;
        // The factory suffix appears only when stock values are known and the grid reports itself
        // as stock.
        var factorySuffix = _grid.StockValues != null && _grid.IsStock ? " · factory" : "";
        InFileText = "In file: " + (IsUnavailable ? "unavailable" : state.Display ?? "") + " · " + ShapeText + factorySuffix;
        FileNote = state.Note ?? "";
        _initialScalarText = state.Value is { } v0 ? param.FormatNumber(v0) : "";
        // The note is set only for true two-dimensional maps (both sides above 1) whose
        // orientation is not verified.
        OrientationNote = HasGrid && Rows > 1 && Cols > 1 && !_mi.OrientationVerified
            ? "The cell order of this map has not been proven against the code, so single cells and regions cannot be edited here - only the whole-map operations are offered."
            : "";

        // Each offered operation gets its own draft on this row. Cells are ALWAYS loaded and
        // the operation decides only how a selection and any entry are INTERPRETED - a cell
        // selection under "Set" sets only those cells, under "Shift" offsets only them, under
        // "Scale" scales only them. The mask is just one way of combining, and it is offered
        // in every whole-map mode rather than only as a rider on region edits.
        void AddOp(CustomisationOperation op, string label, string tip)
        {
            // An operation is offered only when the catalogue supports it, and Edit cells
            // additionally needs _canCells.
            if (!_mi.SupportsOp(op)) return;
            if (op == CustomisationOperation.EditCells && !_canCells) return;
            Ops.Add(new MapOpVm(op, label, tip, o => SetOp(o.Op)));
        }
        // The call order sets the default operation: the first one the map supports becomes
        // active.
        AddOp(CustomisationOperation.Set, "Set value", "Write one value to every (selected) cell");
        AddOp(CustomisationOperation.Shift, "Shift", "Add or subtract an amount");
        AddOp(CustomisationOperation.Scale, "Scale %", "Multiply by a percentage");
        AddOp(CustomisationOperation.EditCells, "Edit cells", "Type a value per cell");
        // With no operation offered, _op keeps the enum's default value and no op button is shown
        // as active.
        if (Ops.Count > 0) _op = Ops[0].Op;
        foreach (var o in Ops) o.IsActive = o.Op == _op;

        var xa = _grid.XAxis;
        var ya = _grid.YAxis;
        var xv = xa?.Values;
        var yv = ya?.Values;
        // Axis values are used only when their count matches the grid side; otherwise the headers
        // fall back to 1-based indices.
        bool xLabelled = xv != null && xv.Length == Cols;
        bool yLabelled = yv != null && yv.Length == Rows;
        // A unit or label carried by the parsed axis wins over the catalogue's; an empty one falls
        // back to the catalogue.
        string xU = xa != null && !string.IsNullOrEmpty(xa.Unit) ? xa.Unit! : _mi.XUnit;
        string yU = ya != null && !string.IsNullOrEmpty(ya.Unit) ? ya.Unit! : _mi.YUnit;
        string xLab = xa != null && !string.IsNullOrEmpty(xa.Label) ? xa.Label! : _mi.XLabel;
        string yLab = ya != null && !string.IsNullOrEmpty(ya.Label) ? ya.Label! : _mi.YLabel;

        // One legend for both axes - "columns: km/h   ·   rows: gear" - shown above the grid
        // instead of a thin strip at the grid's edge that a glance skipped and most maps don't
        // even have (a one-row map has no row axis at all).
        string Axis(string label, string unit) => label.Length == 0 ? "" : label + (unit.Length > 0 ? " [" + unit + "]" : "");
        var axisParts = new List<string>();
        // An axis enters the legend only when that side has more than one entry, so a one-row map
        // never gets a "rows:" part.
        if (HasGrid && Cols > 1 && Axis(xLab, xU).Length > 0) axisParts.Add("columns: " + Axis(xLab, xU));
        if (HasGrid && Rows > 1 && Axis(yLab, yU).Length > 0) axisParts.Add("rows: " + Axis(yLab, yU));
        AxisTitle = string.Join("   ·   ", axisParts);

        // A 1 x N or N x 1 map gets no row-axis column at all - a one-row strip of
        // single boxes with no row label anywhere reads as an error. A real
        // two-dimensional map keeps the label: the row axis shows its values when
        // they are known and the row index otherwise.
        bool grid2D = Rows > 1 || yLabelled;
        RowHeaderWidth = grid2D ? 54 : 0;
        // A single unlabelled column gets an empty header instead of "1".
        for (int c = 0; c < Cols; c++)
            ColumnHeaders.Add(xv != null && xLabelled ? FormatAxis(xv[c])
                              : Cols > 1 ? (c + 1).ToString(CultureInfo.InvariantCulture) : "");
        for (int r = 0; r < Rows; r++)
        {
            var row = new MapGridRowVm(
                grid2D ? (yv != null && yLabelled ? FormatAxis(yv[r]) : (r + 1).ToString(CultureInfo.InvariantCulture)) : "",
                RowHeaderWidth);
            for (int c = 0; c < Cols; c++)
            {
                int i = r * Cols + c;
                // A Values array shorter than the shape yields 0 for the missing cells rather than
                // throwing.
                double v = i < _grid.Values.Length ? _grid.Values[i] : 0;
                // Unavailable rows show empty cells instead of the zero-filled placeholder values.
                var cell = new MapCellVm(this, i, r, c, v, IsUnavailable ? "" : param.FormatNumber(v));
                _cells.Add(cell);
                row.Cells.Add(cell);
            }
            GridRows.Add(row);
        }
        bool stockUniform = false;
        if (_grid.StockValues is { Length: > 0 })
        {
            // A uniform stock map can be restored through one whole-map Set even without cell
            // editing.
            stockUniform = _grid.StockValues.All(s => s == _grid.StockValues[0]);
            _canFactory = !IsUnavailable && ((IsScalar && _mi.SupportsOp(CustomisationOperation.Set)) || _canCells ||
                          (stockUniform && _mi.SupportsOp(CustomisationOperation.Set)));
        }

        // Backing fields are written directly so OnTextChanged does not fire and a freshly built
        // row is not touched.
        _text = _initialScalarText;
        _placeholder = state.Value == null ? (state.Display ?? "") : "";
        RebuildChips();
    }

    /// <summary>
    /// Up to three decimals, invariant culture: 2.5000 shows as "2.5" and 1000 as "1000".
    /// </summary>
    static string FormatAxis(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The entry as a number under the CURRENT operation: a plain value, a shift, or a percentage.
    /// Each operation has its own parser, which is why operations own their own drafts rather
    /// than sharing one parser's guess.
    /// </summary>
    bool TryGetScalar(out double value, out string? error)
    {
        // The parser follows the current operation, so the same text "90" is a value under Set, a
        // delta under Shift and a percentage under Scale.
        bool ok = Op == CustomisationOperation.Shift ? Param.TryParseDelta(Text, out value, out error)
                : Op == CustomisationOperation.Scale ? Param.TryParseScale(Text, out value, out error)
                : Param.TryParse(Text, out value, out error);
        // On success the error is cleared, so callers can rely on null meaning valid.
        error = ok ? null : error;
        return ok;
    }

    /// <summary>
    /// How a delta is SHOWN in the box: the parameter's own number format with an explicit "+"
    /// for a positive shift, so the text reads back through the delta parser unchanged.
    /// </summary>
    string ShiftText(double v) => (v > 0 ? "+" : "") + Param.FormatNumber(v);
    /// <summary>
    /// Up to two decimals, invariant culture: 92.5 shows as "92.5" and 100 as "100".
    /// </summary>
    static string ScaleText(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formatting mirrors the parser chosen in TryGetScalar, so text written here parses back under
    /// the same operation.
    /// </summary>
    string ScalarText(double v) => Op switch
    {
        CustomisationOperation.Shift => ShiftText(v),
        CustomisationOperation.Scale => ScaleText(v),
        _ => Param.FormatNumber(v),
    };

    void SetText(string t, bool touch)
    {
        // Suppress only wraps the STORE: whether the edit is announced is decided by `touch`.
        Suppress = true;
        try { Text = t; }
        finally { Suppress = false; }
        // With touch set, both touched flags are raised and the row is announced, just as if the
        // user had typed the text.
        if (touch) { _scalarTouched = true; Touched = true; Owner.OnGenericEdited(this); }
    }

    /// <summary>
    /// Normalise a scalar entry under the CURRENT operation: a plain value, a shift, or a scale.
    /// Does nothing for cell edits or when nothing was typed.
    /// </summary>
    public void Commit()
    {
        // Untouched drafts and cell edits are left alone, and an unparsable entry stays as typed
        // for LocalError to report.
        if (!Touched || Op == CustomisationOperation.EditCells) return;
        if (!TryGetScalar(out double v, out _)) return;
        string t = ScalarText(v);
        // The text is rewritten only when its normalised form differs, but the row is announced
        // either way.
        if (t != Text) SetText(t, false);
        Owner.OnGenericEdited(this);
    }

    [RelayCommand] private void NudgeUp() => Nudge(1);
    [RelayCommand] private void NudgeDown() => Nudge(-1);

    void Nudge(int dir)
    {
        // A nudge starts from the parsed entry, or otherwise from a neutral point per operation:
        // 100 % for Scale, 0 for Shift, and for Set the file value or, lacking one, the value of
        // RawMin.
        if (Op == CustomisationOperation.EditCells) return;
        double cur;
        double nv;
        if (Op == CustomisationOperation.Scale)
        {
            if (!TryGetScalar(out cur, out _)) cur = 100;
            nv = Param.NudgeScale(cur, dir);
        }
        else if (Op == CustomisationOperation.Shift)
        {
            if (!TryGetScalar(out cur, out _)) cur = 0;
            nv = Param.NudgeDelta(cur, dir);
        }
        else
        {
            if (!TryGetScalar(out cur, out _))
                cur = State.Value ?? Param.RawToValue(State.RawMin);
            nv = Param.Nudge(cur, dir);
        }
        // Touching here makes a nudge count as an edit, like typing.
        SetText(ScalarText(nv), true);
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Each cell's own selection callback is suppressed, and the count is then recomputed once
        // by OnSelectionChanged.
        Suppress = true;
        try
        {
            foreach (var c in _cells) c.IsSelected = false;
        }
        finally { Suppress = false; }
        OnSelectionChanged();
    }

    /// <summary>
    /// Switch the interpretation of the draft. Each op keeps its own text, so there is no need
    /// for a confirmation: nothing typed under one operation is applied while another is shown.
    /// </summary>
    public void SetOp(CustomisationOperation op)
    {
        // Re-selecting the active operation or one that is not offered does nothing, so no draft
        // is lost.
        if (Op == op || !Ops.Any(o => o.Op == op)) return;
        Op = op;
        foreach (var o in Ops) o.IsActive = o.Op == op;
        // ClearEdits also reloads the shared cell grid and drops the selection, so no edit
        // survives a change of operation.
        ClearEdits();
        RebuildChips();
        // Announced after ClearEdits: its Touched=false raises nothing on its own, so without
        // this the group row would keep the previous edit's summary.
        Owner.OnGenericEdited(this);
    }

    /// <summary>Clear the CURRENT operation's draft (and its selection) without changing operation.</summary>
    private void ClearEdits()
    {
        Suppress = true;
        try
        {
            // Set starts from the file value; Shift and Scale start empty, with an example
            // placeholder instead.
            Text = Op == CustomisationOperation.Set ? _initialScalarText : "";
            Placeholder = Op == CustomisationOperation.Shift ? "e.g. +0.5"
                        : Op == CustomisationOperation.Scale ? "e.g. 90"
                        : (State.Value == null ? (State.Display ?? "") : "");
            // ALWAYS reload from source: the grid is shared by EVERY op tab, so a guard on the
            // current op would leave one op's edits in another's draft - "Reset to file" is
            // supposed to undo what the user typed.
            foreach (var c in _cells) { c.Text = c.OriginalText; c.IsSelected = false; c.Error = ""; }
            SelectedCount = 0;
            GridMessage = "";
        }
        finally { Suppress = false; }
        _scalarTouched = false;
        Touched = false;
    }

    /// <summary>
    /// Used by the reset chip; chip lighting is refreshed here because ClearEdits does not rebuild
    /// the chips.
    /// </summary>
    public void ResetToFile()
    {
        ClearEdits();
        RefreshChipState();
        Owner.OnGenericEdited(this);
    }

    /// <summary>
    /// Chips depend on the operation, so they are rebuilt on construction and on every op change;
    /// Edit cells gets no value chips, only Factory and the reset chip.
    /// </summary>
    void RebuildChips()
    {
        Chips.Clear();
        _factoryChip = null;
        if (Op == CustomisationOperation.Shift)
            foreach (var p in Param.ShiftPresets) Chips.Add(new PresetChip(ShiftText(p), p, false, PickPreset));
        else if (Op == CustomisationOperation.Scale)
            foreach (var p in _mi.ScalePresets ?? Array.Empty<double>())
                Chips.Add(new PresetChip(ScaleText(p) + " %", p, false, PickPreset));
        else if (Op == CustomisationOperation.Set)
            foreach (var p in Param.Presets)
                Chips.Add(new PresetChip(Param.PresetLabel(p), p, false, PickPreset));
        // The factory value is only offered where it is unambiguous: a scalar, a map editable
        // at cell level, or a map that is one value everywhere (written through the scalar Set).
        if (_canFactory)
        {
            // The value is never used for Factory, because PickPreset catches this chip by
            // reference before any value is written.
            _factoryChip = new PresetChip("Factory", double.NaN, false, PickPreset);
            Chips.Add(_factoryChip);
        }
        // Under Set and Edit cells the reset chip restores the file value; under Shift or
        // Scale it just clears the draft, so it is labelled "Reset" there.
        Chips.Add(new PresetChip(Op == CustomisationOperation.Set || Op == CustomisationOperation.EditCells
            ? "File" : "Reset", double.NaN, true, PickPreset));
        RefreshChipState();
    }

    /// <summary>
    /// The reset chip is checked first, then the Factory chip; every other chip writes its value
    /// formatted for the current operation.
    /// </summary>
    void PickPreset(PresetChip c)
    {
        if (c.IsReset) { ResetToFile(); return; }
        if (ReferenceEquals(c, _factoryChip)) { RestoreFactory(); return; }
        SetText(ScalarText(c.Value), true);
    }

    /// <summary>
    /// The factory cells in the form this row can hold them: a scalar Set, an editable grid
    /// filled in, or a whole-map Set over a map that is uniform anyway. Nothing is sent - the
    /// chip only puts the factory values back into the draft.
    /// </summary>
    void RestoreFactory()
    {
        var stock = _grid.StockValues;
        // Both the constructor's condition and the presence of stock values are checked again
        // before anything is written.
        if (stock == null || stock.Length == 0 || !_canFactory) return;
        bool scalarOp = _mi.SupportsOp(CustomisationOperation.Set);
        bool uniform = stock.All(v => v == stock[0]);
        // A single-value map goes into the Set draft, after SetOp has cleared any other
        // operation's draft.
        if (IsScalar && scalarOp)
        {
            SetOp(CustomisationOperation.Set);
            SetText(Param.FormatNumber(stock[0]), true);
            return;
        }
        if (_canCells)
        {
            // SetOp comes first because its ClearEdits reloads every cell; when Edit cells is
            // already active it returns early and the stock values overwrite the current edits.
            SetOp(CustomisationOperation.EditCells);
            Suppress = true;
            try
            {
                // Only indices present in both the cells and the stock array are written.
                for (int i = 0; i < _cells.Count && i < stock.Length; i++)
                    _cells[i].Text = Param.FormatNumber(stock[i]);
            }
            finally { Suppress = false; }
            // Touched follows whether any cell now reports itself as edited.
            RecomputeTouched();
            Owner.OnGenericEdited(this);
        }
        else if (uniform && scalarOp)
        {
            SetOp(CustomisationOperation.Set);
            SetText(Param.FormatNumber(stock[0]), true);
        }
    }

    /// <summary>What the draft currently says, for lighting up a preset chip.</summary>
    internal void RefreshChipState()
    {
        // Lights the chip matching the draft; several chips can light at once if they hold equal
        // values.
        foreach (var c in Chips)
        {
            // Reset lights whenever the draft is clean - nothing typed, nothing edited.
            if (c.IsReset) { c.IsActive = !Touched; continue; }
            if (ReferenceEquals(c, _factoryChip))
            {
                c.IsActive = Touched && MatchesFactory();
                continue;
            }
            double v = 0; string? e;
            // Value chips light only for a touched scalar draft that parses; example: under Scale,
            // the 90 % chip lights when the entry parses to 90.
            bool scalarParses = Touched && Op != CustomisationOperation.EditCells && TryGetScalar(out v, out e);
            c.IsActive = scalarParses && Math.Abs(c.Value - v) < 1e-9;
        }
    }

    /// <summary>
    /// The draft reads exactly the factory cells: every grid cell for a cell edit, or the
    /// whole-map scalar (all cells at once, no mask). A partial region or an offset never
    /// lights the chip, because writing it would not restore the car.
    /// </summary>
    bool MatchesFactory()
    {
        var stock = _grid.StockValues;
        if (stock == null) return false;
        if (Op == CustomisationOperation.EditCells)
        {
            // Every overlapping cell must parse and match its stock value within 1e-9; one
            // unparsable cell fails the match.
            for (int i = 0; i < _cells.Count && i < stock.Length; i++)
            {
                if (!Param.TryParse(_cells[i].Text, out double v, out _)
                    || Math.Abs(v - stock[i]) > 1e-9) return false;
            }
            return true;
        }
        // Example: stock {3, 3, 3} with Set draft "3" and no cells ticked matches; stock {3, 4}
        // can never match a single value.
        if (Op == CustomisationOperation.Set && SelectedCount == 0
            && TryGetScalar(out double sv, out _))
            return stock.All(v => Math.Abs(v - sv) < 1e-9);
        return false;
    }

    // ---- cell grid ----------------------------------------------------------------

    internal void OnCellEdited(MapCellVm cell)
    {
        // Program-driven cell writes are suppressed here and their callers announce the row
        // themselves.
        if (Suppress) return;
        RecomputeTouched();
        Owner.OnGenericEdited(this);
    }

    void RecomputeTouched()
    {
        // Under the whole-map operations Touched comes from the scalar text, so cell state must
        // not override it.
        if (Op != CustomisationOperation.EditCells) return;
        Touched = _cells.Any(c => c.IsEdited);
    }

    internal void OnSelectionChanged()
    {
        if (Suppress) return;
        // The count is recomputed from the cells, which also refreshes MaskHint and HasSelection
        // through the attributes.
        SelectedCount = _cells.Count(c => c.IsSelected);
        // Selection changes whether the draft is a full cell set, so chip lighting must be re-run.
        // The row is only re-announced when a scalar value was actually typed; a selection with
        // no real edit revalues nothing.
        if (_scalarTouched) Owner.OnGenericEdited(this);
        else RefreshChipState();
    }

    // Commit an edited cell's value, re-prettifying/validating. An empty cell falls back to its
    // file value; NaN for untouched cells is handled by the request builder.
    internal void CommitCell(MapCellVm cell)
    {
        if (Op != CustomisationOperation.EditCells) return;
        var t = (cell.Text ?? "").Trim();
        // An emptied cell goes back to its file value, so it no longer counts as edited.
        if (t.Length == 0) { Suppress = true; try { cell.Text = cell.OriginalText; } finally { Suppress = false; } RecomputeTouched(); Owner.OnGenericEdited(this); return; }
        // Unparsable text stays visible as typed, and LocalError flags it.
        if (!Param.TryParse(t, out double v, out _)) return;
        var pretty = Param.FormatNumber(v);
        // A valid entry is rewritten in the parameter's own number format, and only if that
        // changes the text.
        if (pretty != cell.Text) { Suppress = true; try { cell.Text = pretty; } finally { Suppress = false; } }
        RecomputeTouched();
        Owner.OnGenericEdited(this);
    }

    /// <summary>
    /// Tab-separated values with one newline per row; example for a 2 × 2 map: "a\tb\nc\td\n". Edit
    /// cells copies the draft and every other operation copies the file values.
    /// </summary>
    public string CopyText()
    {
        var sb = new StringBuilder();
        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Cols; c++)
            {
                var cell = _cells[r * Cols + c];
                sb.Append(c > 0 ? "\t" : "")
                  .Append(Op == CustomisationOperation.EditCells ? cell.Text : cell.OriginalText);
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    public string? PasteText(string text)
    {
        // The assignment expression both shows the message on the row and returns it to the
        // caller.
        if (!HasGrid || !_canCells) return GridMessage = "This map has no cell editor.";
        // CRLF and lone CR become LF, and trailing whitespace is trimmed from each line before
        // splitting.
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                    .Select(l => l.TrimEnd()).ToList();
        // Tolerate trailing blank lines (clipboard / trailing newline).
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        // Transactional: validate the WHOLE paste before touching any cell, so a
        // malformed clipboard cannot sprinkle the map with half-applied values.
        if (lines.Count != Rows)
            return GridMessage = $"Nothing pasted: expected {Rows} rows, the text has {lines.Count}.";
        var parsed = new string[Rows * Cols];
        for (int r = 0; r < Rows; r++)
        {
            // Both tab and semicolon separate values within a line.
            var parts = lines[r].Split(new[] { '\t', ';' });
            if (parts.Length != Cols)
                return GridMessage = $"Nothing pasted: row {r + 1} has {parts.Length} values, expected {Cols}.";
            for (int c = 0; c < Cols; c++)
            {
                if (!Param.TryParse(parts[c], out var v, out var err))
                    return GridMessage = $"Nothing pasted: row {r + 1}, column {c + 1} - {err}";
                // Values are stored already formatted, so pasted cells match what CommitCell would
                // produce.
                parsed[r * Cols + c] = Param.FormatNumber(v);
            }
        }
        // The switch happens only after validation, because SetOp's ClearEdits would otherwise
        // wipe the grid for a paste that is then refused.
        if (Op != CustomisationOperation.EditCells) SetOp(CustomisationOperation.EditCells);
        Suppress = true;
        try
        {
            for (int i = 0; i < parsed.Length; i++) _cells[i].Text = parsed[i];
            GridMessage = "";
        }
        finally { Suppress = false; }
        RecomputeTouched();
        Owner.OnGenericEdited(this);
        // Null means success; every failure returns the message also shown in GridMessage.
        return null;
    }

    internal override bool AddToRequest(CustomisationRequest request, out string? error)
    {
        error = null;
        // An untouched row adds nothing and is never an error.
        if (!Touched) return true;
        if (Op == CustomisationOperation.EditCells)
        {
            // Send only the cells the user touched - NaN elsewhere leaves those cells at stock.
            var vals = new double[_cells.Count];
            // Unedited cells are sent as NaN; the first edited cell that does not parse aborts
            // with a row and column message.
            for (int i = 0; i < vals.Length; i++)
            {
                var cell = _cells[i];
                if (!cell.IsEdited) { vals[i] = double.NaN; continue; }  // untouched: leave at stock
                if (!Param.TryParse(cell.Text, out var v, out var err))
                {
                    error = CellError(cell, err);
                    return false;
                }
                vals[i] = v;
            }
            request.SetCells(Id, vals);
            return true;
        }
        // The whole-map operations send one parsed value under the current operation.
        if (!TryGetScalar(out var sc, out var sErr))
        {
            error = sErr ?? "Not a valid value.";
            return false;
        }
        if (Op == CustomisationOperation.Shift) request.Shift(Id, sc);
        else if (Op == CustomisationOperation.Scale) request.Scale(Id, sc);
        else request.Set(Id, sc);
        // Every whole-map op writes every cell, or only the ticked ones for a region edit.
        // A region write is a Mask rider, which applies to Set, Shift and Scale alike.
        int selected = _cells.Count(c => c.IsSelected);
        // A mask is sent only for a partial selection. Example: 12 cells with 3 ticked sends a
        // 12-entry mask with 3 true, while 0 or all 12 ticked sends no mask and the operation
        // covers the whole map.
        if (_canMask && selected > 0 && selected < _cells.Count)
            request.Mask(Id, _cells.Select(c => c.IsSelected).ToArray());
        return true;
    }

    /// <summary>
    /// Row and column are shown 1-based, with a generic message when the parser gave none.
    /// </summary>
    string CellError(MapCellVm c, string? err) =>
        $"Row {c.RowIndex + 1}, column {c.ColIndex + 1}: {err ?? "Not a valid value."}";

    internal override string? LocalError()
    {
        // Under Edit cells every cell's Error is rewritten, so cells corrected since the last
        // check are cleared, and the first error in row-major order is returned.
        if (Op == CustomisationOperation.EditCells)
        {
            string? first = null;
            foreach (var c in _cells)
            {
                string e = "";
                if (Touched && c.IsEdited && !Param.TryParse(c.Text, out _, out var err))
                    e = CellError(c, err);
                c.Error = e;
                if (e.Length > 0 && first == null) first = e;
            }
            return first;
        }
        // Under the other operations a touched draft's text is parsed under the current operation,
        // and the parser's message or a generic one is returned.
        if (Touched && !TryGetScalar(out _, out var err1)) return err1 ?? "Not a valid value.";
        return null;
    }

    protected override string WriteLineFor(ParamPreview pp)
        => Cap(pp.OpText ?? "");

    /// <summary>
    /// The effect line reads as before → after, and the summary is appended only when the preview
    /// has one.
    /// </summary>
    protected override string EffectLineFor(ParamPreview pp)
        => pp.BeforeDisplay + "  →  " + pp.NewDisplay + (string.IsNullOrEmpty(pp.Summary) ? "" : "   ·   " + pp.Summary);

    protected override void AfterPreview(ParamPreview pp, bool resultShown)
    {
        // No result means every cell shows its SOURCE value, so the grid invites corrections
        // instead of displaying a before/after that is not a real preview.
        bool shape = resultShown && pp?.GridAfter != null && pp.GridAfter.Length == _cells.Count;
        for (int i = 0; i < _cells.Count; i++)
        {
            var c = _cells[i];
            c.IsChanged = shape && pp!.Changed != null && i < pp.Changed.Length && pp.Changed[i];
            // Without a usable preview each cell shows its source value and no cell is marked
            // changed.
            c.Shown = shape ? Param.FormatNumber(pp!.GridAfter![i]) : c.OriginalText;
        }
        // Chips are relit because the preview can follow a change to the draft.
        RefreshChipState();
    }
}
