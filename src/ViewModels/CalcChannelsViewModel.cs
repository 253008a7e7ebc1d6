/*
 * Drives the editor for formula-defined channels over an open log, and hands listing, evaluation
 * and storage to the host log viewer. Every formula change runs Recheck, which asks the host to
 * evaluate the formula and sums up the result as min, max, mean, the count of missing samples and
 * the value at the cursor, then updates whether Save may run. _editing holds the name of the
 * definition open in the editor and is passed to the host when listing channels, evaluating and
 * saving. Save, New, Edit and Delete each end by rebuilding the lists and rechecking, so the
 * preview matches the host's current definitions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// One channel in the channel list: the running log's own channels, and any calculated
/// channels already defined. <see cref="Name"/> is the string put in a formula.
/// </summary>
public sealed record CalcChannelItem(string Name, string Unit, bool Calculated)
{
    /// <summary>The name prefixed to mark a calculated channel, so the two kinds can be told apart.</summary>
    public string Label => Calculated ? "ƒ  " + Name : Name;
}

/// <summary>A function available in a formula; inserting it drops in <c>Name(</c> for brackets.</summary>
public sealed record CalcFunctionItem(string Label, string Help, string Insert);

/// <summary>A ready-made formula that can be loaded into the editor.</summary>
public sealed record CalcExampleItem(string Title, string Formula);

/// <summary>
/// Backs the Calculated Channels window: add, edit and remove channels of your own choosing,
/// defined as a formula over the running log's real channels. The formula is checked against
/// this log as you type, and the result is shown before it's saved.
/// </summary>
public sealed partial class CalcChannelsViewModel : ObservableObject
{
    /// <summary>
    /// The host owns the log and the stored definitions; this view model only mirrors them into
    /// Channels and Defined.
    /// </summary>
    private readonly LogViewerViewModel _host;
    /// <summary>
    /// Save stores the trimmed name here, and Delete compares against it case-insensitively.
    /// </summary>
    private string? _editing;    // the definition currently loaded into the editor, if any

    /// <summary>What the editor controls edit.</summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private string _formula = "";
    [ObservableProperty] private string _channelFilter = "";

    /// <summary>The evaluator's verdict on the formula, or a hint when there is none yet.</summary>
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Set only by Recheck; together with a non-blank Name it gates the Save command through
    /// CanSave.
    /// </summary>
    [ObservableProperty] private bool _isValid;

    /// <summary>Why the last save attempt failed, or nothing.</summary>
    [ObservableProperty]
    private string _saveError = "";

    /// <summary>True while editing an existing channel; Save then updates rather than adds.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveText))]
    private bool _isEditing;

    public string SaveText => IsEditing ? "Update channel" : "Add channel";

    public string Heading => "Calculated channels";
    /// <summary>
    /// Nothing in this class raises a change notification for LogLine.
    /// </summary>
    public string LogLine => "Channels in " + _host.Title;

    public ObservableCollection<CalcChannelItem> Channels { get; } = new();
    public ObservableCollection<CalcDef> Defined { get; } = new();

    /// <summary>
    /// Item1 becomes the inserted text with an opening bracket appended, Item2 the label and Item3
    /// the help text.
    /// </summary>
    public CalcFunctionItem[] Functions { get; } = CalcExpr.FunctionHelp
        .Select(f => new CalcFunctionItem(f.Item2, f.Item3, f.Item1 + "(")).ToArray();
    public CalcExampleItem[] Examples { get; } = CalcExpr.Examples
        .Select(e => new CalcExampleItem(e.Item1, e.Item2)).ToArray();

    public CalcChannelsViewModel(LogViewerViewModel host)
    {
        _host = host;
        RefreshLists();
        // With the formula still empty, this shows the typing hint and sets Save's first enabled
        // state.
        Recheck();
    }

    /// <summary>Rebuilds both lists: the log's channels (filtered) and what's already defined.</summary>
    private void RefreshLists()
    {
        Channels.Clear();
        // The filter is split into terms once and reused for every channel; ChannelsFor is given
        // _editing, the definition open in the editor.
        var terms = TextFilter.Terms(ChannelFilter);
        foreach (var (name, unit, calculated) in _host.ChannelsFor(_editing))
        {
            if (TextFilter.Matches(terms, name, unit))
                Channels.Add(new CalcChannelItem(name, unit, calculated));
        }

        // Defined is rebuilt from the host on every refresh, so each command's changes to the
        // stored definitions show up here.
        Defined.Clear();
        foreach (var d in _host.Calcs) Defined.Add(d);
    }

    /// <summary>
    /// A name change can flip CanSave, so the command is queried again; the formula is not
    /// rechecked, because the name plays no part in evaluation.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        SaveError = "";
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnFormulaChanged(string value)
    {
        SaveError = "";
        Recheck();
    }

    /// <summary>
    /// Only the channel list depends on the filter, but RefreshLists rebuilds Defined as well.
    /// </summary>
    partial void OnChannelFilterChanged(string value) => RefreshLists();

    /// <summary>
    /// Evaluate the formula against the open log and say whether it's usable, with its
    /// range and mean when it is.
    /// </summary>
    private void Recheck()
    {
        // A blank or whitespace-only formula is never sent to the host.
        if (string.IsNullOrWhiteSpace(Formula))
        {
            IsValid = false;
            Status = "Type a formula, or pick an example. Put channel names in [square brackets] " +
                     "-- double-click one in the list to insert it.";
            SaveCommand.NotifyCanExecuteChanged();
            return;
        }

        var preview = _host.EvaluateFormula(Formula, _editing);
        if (!preview.Ok)
        {
            IsValid = false;
            // ErrorPos is zero-based and negative when no position is known; for example, 4 is
            // shown as character 5.
            Status = "✗  " + preview.Error +
                     (preview.ErrorPos >= 0 ? $"   (character {preview.ErrorPos + 1})" : "");
        }
        else
        {
            IsValid = true;
            var values = preview.Values;

            // Min and max start at the infinities so the first real sample replaces both; NaN
            // samples count as missing and are left out of min, max, sum and mean.
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            double sum = 0;
            int real = 0, missing = 0;
            foreach (var v in values)
            {
                if (double.IsNaN(v)) { missing++; continue; }
                if (v < min) min = v;
                if (v > max) max = v;
                sum += v;
                real++;
            }

            // The value under the cursor, so the formula can be checked against a known moment.
            var (t, i) = _host.CursorPosition();
            // The cursor part is dropped when i is past the end of values or the sample there is
            // NaN.
            string atCursor = i < values.Length && !double.IsNaN(values[i])
                ? $"   ·   at the cursor ({t:0.0} s): {values[i]:G6}"
                : "";

            // Example: values 2, NaN, 4 give min 2, max 4, mean 3 and "1 of 3 samples missing".
            Status = real == 0
                ? "✓  The formula is valid, but it gives no values for this log (every sample is missing)."
                : $"✓  OK   ·   min {min:G6}   ·   max {max:G6}   ·   mean {sum / real:G6}" +
                  (missing > 0 ? $"   ·   {missing:N0} of {values.Length:N0} samples missing" : "")
                  + atCursor;
        }

        // This runs on every branch, so Save's enabled state follows IsValid.
        SaveCommand.NotifyCanExecuteChanged();
    }

    private bool CanSave => IsValid && !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // The host returns an error message on failure and null on success; _editing names the
        // existing definition to replace.
        var error = _host.AddOrUpdateCalc(new CalcDef(Name, Unit ?? "", Formula), _editing);
        if (error != null) { SaveError = error; return; }
        SaveError = "";
        // The saved channel becomes the one being edited, so a second Save updates it rather than
        // adding it again.
        _editing = Name.Trim();
        IsEditing = true;
        RefreshLists();
        Recheck();
    }

    /// <summary>Clear the editor to define a new channel.</summary>
    [RelayCommand]
    private void New()
    {
        _editing = null;
        IsEditing = false;
        // Change handlers fire only for values that actually change, so the explicit Recheck below
        // still runs when the formula was already empty.
        Name = ""; Unit = ""; Formula = ""; SaveError = "";
        RefreshLists();
        Recheck();
    }

    /// <summary>Load a defined channel's formula back into the editor.</summary>
    [RelayCommand]
    private void Edit(CalcDef? d)
    {
        if (d == null) return;
        // _editing is set before Formula, so the Recheck fired by OnFormulaChanged already
        // evaluates with this definition marked as the one being edited.
        _editing = d.Name;
        IsEditing = true;
        Name = d.Name;
        Unit = d.Unit;
        Formula = d.Formula;
        SaveError = "";
        RefreshLists();
        Recheck();
    }

    [RelayCommand]
    private void Delete(CalcDef? d)
    {
        if (d == null) return;
        _host.RemoveCalc(d.Name);
        // The editor's fields are kept; only the editing state is dropped, so a later Save adds
        // the channel as new.
        if (string.Equals(_editing, d.Name, StringComparison.OrdinalIgnoreCase))
        {
            _editing = null;
            IsEditing = false;
        }
        RefreshLists();
        Recheck();
    }

    /// <summary>Loads an example into the editor rather than saving it.</summary>
    public void UseExample(CalcExampleItem? e)
    {
        if (e == null) return;
        Formula = e.Formula;
        // Setting Formula runs Recheck through OnFormulaChanged; the title fills Name only when
        // Name is blank, so a typed name is kept.
        if (string.IsNullOrWhiteSpace(Name)) Name = e.Title;
    }
}
