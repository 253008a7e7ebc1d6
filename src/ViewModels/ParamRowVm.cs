/*
 * Builds the editable rows of a flash customisation screen. Each ParamRowVm is built from a
 * CustomisationParam and its ParamState. It turns them into fixed display text, creates a MapSetVm
 * per target, groups the sets that cannot be written by reason, and flags map sets that live
 * outside block 5. Typing, nudges, preset chips and checkbox changes all report the row to the
 * owner through OnRowEdited, and ApplyPreview then shows a ParamPreview and re-highlights the
 * chips. The _suppress flag lets code rewrite Text without the change handler treating it as a
 * user edit. ParamGroupVm only holds one section's rows, display items and notices.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Customisations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>One customisation row: identity, file state, the editable value, the checked map sets and
/// this row's own preview.</summary>
public sealed partial class ParamRowVm : ObservableObject
{
    /// <summary>
    /// Receives every edit notification from this row and its map-set checkboxes, and supplies the
    /// clone-risk line.
    /// </summary>
    private readonly FlashCustomisationsViewModel _owner;
    /// <summary>
    /// True only inside SetText, so OnTextChanged can tell programmatic writes from typing.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// The file's value as formatted text, or empty when the file has no numeric value; SET mode
    /// resets to this.
    /// </summary>
    private readonly string _initialText;

    /// <summary>
    /// All display text and map-set rows are fixed here; only the field text, mode, checkboxes and
    /// preview change later.
    /// </summary>
    public ParamRowVm(FlashCustomisationsViewModel owner, CustomisationParam param, ParamState state)
    {
        _owner = owner;
        Param = param;
        State = state;
        InFileText = "In file: " + state.Display;
        FileNote = state.Note ?? "";
        // An inert row with no note gets the fixed sentence, an inert row with a note shows that
        // note, and a row that is not inert gets empty text.
        InertText = state.Inert && FileNote.Length == 0
            ? "This table is not used on this file - an edit has no effect."
            : (state.Inert ? FileNote : "");
        _initialText = state.Value.HasValue ? param.FormatNumber(state.Value.Value) : "";
        // Writing the backing field skips the generated OnTextChanged, so building a row neither
        // marks it touched nor notifies the owner.
        _text = _initialText;
        // With no numeric value the file's display text shows as a placeholder in the empty field.
        _placeholder = state.Value.HasValue ? "" : (state.Display ?? "");

        var skipReasons = Array.Empty<string>();
        // Targets that have no state of their own are skipped, so MapSets can be shorter than
        // Param.Targets.
        if (param.HasTargetSelection && state.TargetStates != null)
        {
            foreach (var target in param.Targets)
            {
                var tstate = state.TargetStateOf(target.Id);
                if (tstate == null) continue;
                // Every checkbox change reports this row to the owner as edited.
                MapSets.Add(new MapSetVm(target, tstate, () => _owner.OnRowEdited(this)));
            }
            // Sets that cannot be written, grouped by reason: one line per reason.
            var byReason = new List<KeyValuePair<string, List<string>>>();
            foreach (var m in MapSets)
            {
                if (m.Available) continue;
                var reason = m.Reason.Length > 0 ? m.Reason : "unavailable";
                // The linear search keeps reasons in the order they first appear rather than
                // sorted.
                int i = byReason.FindIndex(x => x.Key == reason);
                if (i < 0) { byReason.Add(new KeyValuePair<string, List<string>>(reason, new List<string>())); i = byReason.Count - 1; }
                // A set is labelled by its map-set number, or by its target id when MapSet is
                // negative.
                byReason[i].Value.Add(m.Target.MapSet < 0 ? m.Target.Id : m.Target.MapSet.ToString());
            }
            // Example: sets 2 and 3 with reason "locked" and set 4 with no reason give "Sets 2, 3:
            // locked" and "Set 4: unavailable".
            skipReasons = byReason.Select(x =>
                (x.Value.Count == 1 ? "Set " : "Sets ") + string.Join(", ", x.Value) + ": " + x.Key).ToArray();
        }
        MapSetReasons = string.Join("\n", skipReasons);

        // Map-set clone risk: a target set that lives inside a block the flash also rewrites.
        // Block 5 is the default block and never needs the warning.
        var clone = MapSets.Where(m => m.Target.MapSet >= 1 && m.Target.BlockId != 5).ToList();
        // The warning needs at least one available clone set, but the range below spans every
        // clone set, and the block name comes from the first one.
        if (clone.Any(m => m.Available))
        {
            HasCloneSets = true;
            CloneBlockName = clone[0].Target.BlockName;
            int lo = clone.Min(m => m.Target.MapSet), hi = clone.Max(m => m.Target.MapSet);
            // Example: clone sets 2 and 3 give "2-3" and "Map sets 2-3 live in …"; a lone set 2
            // gives "2" and "Map set 2 live in …".
            CloneSetsText = lo == hi ? lo.ToString() : lo + "-" + hi;
            CloneNote = "Map set" + (lo == hi ? " " : "s ") + CloneSetsText + " live in " + CloneBlockName
                      + " of this file. Editing " + (lo == hi ? "it" : "them")
                      + " rewrites " + CloneBlockName + " (not only CAL) and needs an unlocked ECU;"
                      + " a CAL-only flash cannot carry it.";
            CloneRiskText = owner.CloneRiskText;
        }

        // IsShift is still false here, so the first chips are the SET-mode presets plus "File".
        RebuildChips();
    }

    public CustomisationParam Param { get; }
    public ParamState State { get; }
    /// <summary>
    /// Cleared only by ResetToFile; while false the preview is blank and the inert notice may show.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowInert))] private bool _touched;
    [ObservableProperty] private bool _showHelp;
    /// <summary>One line per reason naming the sets that cannot be written. Empty when every set
    /// is available.</summary>
    public string MapSetReasons { get; } = "";
    /// <summary>True when editing this parameter also rewrites a map set stored in another
    /// block of the flash.</summary>
    public bool HasCloneSets { get; }
    public string CloneBlockName { get; } = "";
    public string CloneSetsText { get; } = "";
    public string CloneNote { get; } = "";
    /// <summary>The owner's clone-risk warning line for this flash.</summary>
    public string CloneRiskText { get; } = "";
    public bool HasCloneRiskText => CloneRiskText.Length > 0;
    public string CloneRiskBadge => "ELEVATED RISK";
    public string CloneUnverifiedBadge => "NOT VERIFIED ON A CAR";
    /// <summary>Extra warnings for this row from the preview.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> Warnings { get; } =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    public bool HasWarnings => Warnings.Count > 0;
    public string Id => Param.Id;
    public string Label => Param.Label;
    public string Help => Param.Help;
    public string Unit => Param.Unit;
    public bool CanShift => Param.SupportsShift;
    /// <summary>What the FILE has now - on every row.</summary>
    public string InFileText { get; }
    /// <summary>The file's own note for this parameter; empty when there is none.</summary>
    public string FileNote { get; }
    /// <summary>
    /// Hidden on inert rows because InertText already carries the note there.
    /// </summary>
    public bool HasFileNote => FileNote.Length > 0 && !State.Inert;
    public bool IsInert => State.Inert;
    /// <summary>Fixed plain-English line for an unused-table row.</summary>
    public string InertText { get; }
    [ObservableProperty] private string _text = "";
    [ObservableProperty] private string _placeholder = "";
    [ObservableProperty] private bool _isShift;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    public bool HasError => Error.Length > 0;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWriteText))] private string _writeText = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNoteText))] private string _noteText = "";
    /// <summary>What this row will do once the flash runs: "<before>  →  <after>", followed by the
    /// preview's summary when there is one.</summary>
    [ObservableProperty] private string _effectText = "";
    /// <summary>Shows this row is not used on this file, so an edit has no effect.</summary>
    public bool ShowInert => State.Inert && !Touched;
    public bool HasWriteText => WriteText.Length > 0;
    public bool HasNoteText => NoteText.Length > 0;
    /// <summary>Tickable map-set targets of this parameter. Empty where there is nothing to choose.</summary>
    public System.Collections.ObjectModel.ObservableCollection<MapSetVm> MapSets { get; } =
        new System.Collections.ObjectModel.ObservableCollection<MapSetVm>();
    public bool HasMapSets => MapSets.Count > 0;
    public bool HasMapSetReasons => MapSetReasons.Length > 0;
    /// <summary>Preset chips for the CURRENT mode: values for SET, deltas for SHIFT, Reset/File.</summary>
    public System.Collections.ObjectModel.ObservableCollection<PresetChip> Chips { get; } =
        new System.Collections.ObjectModel.ObservableCollection<PresetChip>();

    /// <summary>A typed change marks the row as edited; programmatic redraws of the box are suppressed.</summary>
    partial void OnTextChanged(string value)
    {
        // Programmatic writes from SetText end here without marking the row touched.
        if (_suppress) return;
        Touched = true;
        _owner.OnRowEdited(this);
    }

    /// <summary>Reads the field as a number, in the context's units (SET) or units-shifted (SHIFT).</summary>
    public bool TryGetValue(out double value, out string error)
    {
        // On success error is null; on failure it carries the parser's message.
        bool ok = IsShift ? Param.TryParseDelta(Text, out value, out error) : Param.TryParse(Text, out value, out error);
        error = ok ? null : error;
        return ok;
    }

    /// <summary>
    /// Only values above zero get a "+", so zero is shown unsigned.
    /// </summary>
    private string ShiftText(double v) => (v > 0 ? "+" : "") + Param.FormatNumber(v);

    private void SetText(string t, bool touch)
    {
        _suppress = true;
        // The finally clears the flag even if setting Text throws, so later typing is still
        // noticed.
        try { Text = t; }
        finally { _suppress = false; }
        // Nudges and preset picks pass touch, so they count as edits just as typing does.
        if (touch) { Touched = true; _owner.OnRowEdited(this); }
    }

    /// <summary>Normalises the field once the dust has settled on it.</summary>
    public void Commit()
    {
        // Untouched rows and unparsable text are left as they are, so a typing error stays
        // visible.
        if (!Touched) return;
        if (!TryGetValue(out var v, out _)) return;
        var t = IsShift ? ShiftText(v) : Param.FormatNumber(v);
        // The text is only rewritten when formatting changes it, yet the owner is told either way.
        if (t != Text) SetText(t, false);
        _owner.OnRowEdited(this);
    }

    [RelayCommand] private void NudgeUp() => Nudge(+1);
    [RelayCommand] private void NudgeDown() => Nudge(-1);

    private void Nudge(int dir)
    {
        // When the field does not parse, SHIFT starts from 0 and SET starts from the file value,
        // or else from RawMin converted to a value.
        double cur = TryGetValue(out var v, out _) ? v : (IsShift ? 0 : (State.Value ?? Param.RawToValue(State.RawMin)));
        double next = IsShift ? Param.NudgeDelta(cur, dir) : Param.Nudge(cur, dir);
        SetText(IsShift ? ShiftText(next) : Param.FormatNumber(next), touch: true);
    }

    public void ResetToFile()
    {
        // SHIFT clears the field and SET restores the file text. Touched is cleared afterwards
        // because SetText with touch false leaves it alone.
        SetText(IsShift ? "" : _initialText, false);
        Touched = false;
        _owner.OnRowEdited(this);
    }

    [RelayCommand] private void UseSet() => SetMode(false);
    [RelayCommand] private void UseShift() => SetMode(true);

    private void SetMode(bool shift)
    {
        // Does nothing when shifts are unsupported or the mode is unchanged, so no reset happens
        // needlessly.
        if (!Param.SupportsShift || IsShift == shift) return;
        IsShift = shift;
        // The SHIFT placeholder shows an example delta; SET goes back to the file's display text
        // when it has no number.
        Placeholder = shift ? "e.g. +1.5" : (State.Value.HasValue ? "" : (State.Display ?? ""));
        RebuildChips();
        // An edit does not carry across modes.
        ResetToFile();
    }

    private void RebuildChips()
    {
        Chips.Clear();
        if (IsShift)
        {
            foreach (var d in Param.ShiftPresets)
                Chips.Add(new PresetChip(ShiftText(d), d, false, PickPreset));
            // Reset and File chips carry NaN and are told apart by IsReset, since NaN never
            // matches a value.
            Chips.Add(new PresetChip("Reset", double.NaN, true, PickPreset));
        }
        else
        {
            foreach (var v in Param.Presets)
                Chips.Add(new PresetChip(Param.PresetLabel(v), v, false, PickPreset));
            Chips.Add(new PresetChip("File", double.NaN, true, PickPreset));
        }
        RefreshChipState();
    }

    private void PickPreset(PresetChip c)
    {
        // A reset chip does the same as ResetToFile; any other chip writes its value in the
        // current mode's format.
        if (c.IsReset) { ResetToFile(); return; }
        SetText(IsShift ? ShiftText(c.Value) : Param.FormatNumber(c.Value), true);
    }

    /// <summary>Which chip, if any, the field is currently sitting on exactly.</summary>
    internal void RefreshChipState()
    {
        double cur = 0;
        // cur is only used when valid; an untouched row never lights a value chip.
        bool valid = Touched && TryGetValue(out cur, out _);
        // The reset chip lights while the row is untouched. A value chip lights within 1e-9 of the
        // parsed value, so 2.5000000001 still matches a 2.5 chip.
        foreach (var c in Chips)
            c.IsActive = c.IsReset ? !Touched
                       : (valid && Math.Abs(c.Value - cur) < 1e-9);
    }

    /// <summary>The ticked targets as ids, in map-set order.</summary>
    public string[] CheckedTargetIds() =>
        MapSets.Where(m => m.IsChecked).Select(m => m.Id).ToArray();

    /// <summary>True while every checkbox matches its default (checked only where available and
    /// selected by default).</summary>
    public bool SelectionIsDefault => MapSets.All(m => m.IsChecked == (m.Available && m.DefaultSelected));

    /// <summary>Shows this row's own preview, or its local problem when the edit cannot be turned
    /// into a write yet.</summary>
    internal void ApplyPreview(ParamPreview pp, string localError)
    {
        Warnings.Clear();
        // Checks run in a fixed order. An untouched row blanks everything, even with stale input.
        // A local parse error wins over the preview. A missing preview blanks silently.
        if (!Touched) { Error = ""; WriteText = ""; NoteText = ""; EffectText = ""; }
        else if (localError != null) { Error = localError; WriteText = ""; NoteText = ""; EffectText = ""; }
        else if (pp == null) { Error = ""; WriteText = ""; NoteText = ""; EffectText = ""; }
        else if (!string.IsNullOrEmpty(pp.Error)) { Error = pp.Error; WriteText = ""; NoteText = ""; EffectText = ""; }
        else
        {
            Error = "";
            // Example: a shift request shows "Shift by " followed by the preview's requested text,
            // and a set request shows "Write " followed by it.
            WriteText = (IsShift ? "Shift by " : "Write ") + pp.RequestedText;
            EffectText = pp.BeforeDisplay + "  →  " + pp.NewDisplay
                       + (string.IsNullOrEmpty(pp.Summary) ? "" : "   ·   " + pp.Summary);
            NoteText = pp.Note ?? "";
            if (pp.Warnings != null) foreach (var w in pp.Warnings) Warnings.Add(w);
        }
        // HasWarnings is computed, so it is raised by hand after Warnings is rebuilt.
        OnPropertyChanged(nameof(HasWarnings));
        // Done last so chip highlighting follows the latest Touched state and text.
        RefreshChipState();
    }
}

/// <summary>A screen's worth of parameters: section name, whatever notices the model returned for
/// the file, and the live rows.</summary>
public sealed class ParamGroupVm
{
    /// <summary>
    /// Only holds collections that are filled elsewhere; it has no behaviour of its own.
    /// </summary>
    public ParamGroupVm(string name) { Name = name; }
    public string Name { get; }
    public System.Collections.ObjectModel.ObservableCollection<ParamRowVm> Rows { get; } =
        new System.Collections.ObjectModel.ObservableCollection<ParamRowVm>();
    /// <summary>Rows and section headers in display order.</summary>
    public System.Collections.ObjectModel.ObservableCollection<object> Items { get; } =
        new System.Collections.ObjectModel.ObservableCollection<object>();
    public System.Collections.ObjectModel.ObservableCollection<string> Notices { get; } =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    /// <summary>
    /// Computed when read; nothing raises a change for it when Notices changes.
    /// </summary>
    public bool HasNotices => Notices.Count > 0;
}
