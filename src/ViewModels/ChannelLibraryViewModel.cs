/*
 * Holds a private copy of one catalog section as AllChannels and rebuilds Rows from it whenever a
 * filter, the sort or the data changes: supported filter, ticked-only filter, text terms, then the
 * sort. Ticks live on each channel's Log flag, and the model listens to every channel's
 * PropertyChanged so ticking updates the counts, which is why Detach must be called when the view
 * closes. The support check runs through a delegate the view supplies, feeds the popup's progress
 * properties through ReportProgress, and ends by writing the answers onto channels with
 * ApplySupport. LoadCfg resolves a file's names against the catalog and may switch section or add
 * rows, and SaveCfg writes whatever is ticked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// Browse or edit a .cfg channel profile. Holds an ECU's <b>whole</b> channel
/// catalog as its base list and ticks channels on top, so -- unlike entering
/// .cfgs by hand -- any catalog channel can be ticked, not just ones already
/// listed in the file.
/// </summary>
public sealed partial class ChannelLibraryViewModel : ObservableObject
{
    /// <summary>
    /// Catalog used by LoadCfg to resolve file names and switch sections, and by EnsureCatalogAsync
    /// to load in the background.
    /// </summary>
    private readonly MeasCatalog _meas;

    /// <summary>Full catalog for the current section -- never filtered.</summary>
    public List<Variable> AllChannels { get; private set; } = new();

    /// <summary>
    /// Holds the same Variable instances as AllChannels, so ticking a row ticks the catalog entry;
    /// Rebuild clears and refills it in full.
    /// </summary>
    public ObservableCollection<Variable> Rows { get; } = new();

    /// <summary>
    /// Null means the selection has never been opened or saved; CfgLabel and CanSave read it, so
    /// its change handler raises both by hand.
    /// </summary>
    [ObservableProperty] private string _cfgPath;
    [ObservableProperty] private string _sectionName = "";
    [ObservableProperty] private int _tickedCount;
    [ObservableProperty] private string _fileStatus = "";

    partial void OnCfgPathChanged(string value)
    {
        OnPropertyChanged(nameof(CfgLabel));
        OnPropertyChanged(nameof(CanSave));
    }

    partial void OnSectionNameChanged(string value) => OnPropertyChanged(nameof(SectionText));

    // -- narrowing -------------------------------------------------------

    /// <summary>
    /// Whitespace-separated: every term must appear somewhere in a channel's
    /// name, firmware name, type, unit, description, aliases or location.
    /// </summary>
    [ObservableProperty] private string _filterText = "";
    /// <summary>
    /// Starts true, so rejected channels are hidden at once; channels never asked about have
    /// Supported null and still show.
    /// </summary>
    [ObservableProperty] private bool _hideUnsupported = true;
    [ObservableProperty] private bool _tickedOnly;

    /// <summary>
    /// Any filter change rebuilds the whole row list and the summary.
    /// </summary>
    partial void OnFilterTextChanged(string value) => Rebuild();
    partial void OnHideUnsupportedChanged(bool value) => Rebuild();
    partial void OnTickedOnlyChanged(bool value) => Rebuild();

    [ObservableProperty] private string _summary = "";

    // -- check popup -------------------------------------------------

    /// <summary>
    /// Set by the view, invoked by CheckSupportedChannels with a
    /// progress reporter. Null when not connected to an ECU.
    /// </summary>
    public Func<Action<int, int>, Task<Dictionary<ushort, bool?>>> CheckSupportAsync { get; set; }
    /// <summary>
    /// Called by CancelCheckSupported; the check delegate is then expected to return with whatever
    /// answers it already has.
    /// </summary>
    public Action CancelCheck { get; set; }

    /// <summary>
    /// While true, CanCheck is false, so the command cannot start a second check over a running
    /// one.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckSupportedChannelsCommand))]
    private bool _isChecking;
    [ObservableProperty] private string _checkStatus = "";

    [ObservableProperty] private bool _showCheckPopup;
    [ObservableProperty] private bool _checkFinished;
    [ObservableProperty] private int _checkDone;
    [ObservableProperty] private int _checkTotal;
    [ObservableProperty] private string _checkElapsed = "";
    [ObservableProperty] private string _checkResult = "";
    /// <summary>
    /// Not observable, so CheckPopupTitle is raised by hand at the end of a run.
    /// </summary>
    private bool _checkCancelled;
    /// <summary>
    /// Null until the first check starts; ReportProgress tests it because a report could arrive
    /// without one.
    /// </summary>
    private Stopwatch _checkClock;

    partial void OnShowCheckPopupChanged(bool value) => OnPropertyChanged(nameof(CheckRunning));

    partial void OnCheckFinishedChanged(bool value)
    {
        OnPropertyChanged(nameof(CheckIndeterminate));
        OnPropertyChanged(nameof(CheckRunning));
        OnPropertyChanged(nameof(CheckPopupTitle));
    }

    partial void OnCheckDoneChanged(int value)
    {
        OnPropertyChanged(nameof(CheckPercent));
        OnPropertyChanged(nameof(CheckCountText));
    }

    partial void OnCheckTotalChanged(int value)
    {
        OnPropertyChanged(nameof(CheckPercent));
        OnPropertyChanged(nameof(CheckCountText));
        OnPropertyChanged(nameof(CheckIndeterminate));
    }

    /// <summary>0-100 for the progress bar; 0 correctly shows as indeterminate.</summary>
    public double CheckPercent => CheckTotal > 0 ? 100.0 * CheckDone / CheckTotal : 0;
    /// <summary>
    /// True from the start of a run until the first report gives a total, and never once the run
    /// has finished.
    /// </summary>
    public bool CheckIndeterminate => CheckTotal == 0 && !CheckFinished;
    public bool CheckRunning => ShowCheckPopup && !CheckFinished;

    /// <summary>"4,102 of 4,188 identifiers answered".</summary>
    public string CheckCountText => CheckTotal > 0
        ? $"{CheckDone:N0} of {CheckTotal:N0} identifiers answered"
        : "Starting...";
    public string CheckPopupTitle => !CheckFinished
        ? "Checking supported channels..."
        : (_checkCancelled ? "Support check cancelled" : "Support check finished");

    /// <summary>
    /// Passed to the check delegate as its progress callback. Example: done 2,051 of total 4,102
    /// gives CheckPercent 50 and "2,051 of 4,102 identifiers answered".
    /// </summary>
    private void ReportProgress(int done, int total)
    {
        CheckTotal = total;
        CheckDone = done;
        if (_checkClock != null)
            CheckElapsed = $"{_checkClock.Elapsed.TotalSeconds:0} s elapsed";
    }

    [RelayCommand]
    private void DismissCheckPopup() => ShowCheckPopup = false;
    public bool CanOfferCheck => CheckSupportAsync != null;

    public string CheckHint => CheckSupportAsync != null
        ? "Ask the ECU which of these channels it actually implements. The ones it rejects are locked and can be hidden with \"Hide unsupported\"."
        : "Connect to the ECU on the logging screen first -- the check asks the ECU itself.";

    private bool CanCheck => CheckSupportAsync != null && !IsChecking;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckSupportedChannels()
    {
        // Read once into a local so the null test and the call use the same delegate even if the
        // view replaces it.
        var check = CheckSupportAsync;
        if (check == null) return;

        // Every popup field is reset before the popup opens, so a second run never shows the last
        // run's counts, result or cancel flag.
        IsChecking = true;
        CheckStatus = "Checking with the ECU...";
        _checkCancelled = false;
        CheckFinished = false;
        CheckDone = 0;
        CheckTotal = 0;
        CheckResult = "";
        CheckElapsed = "0 s elapsed";
        _checkClock = Stopwatch.StartNew();
        ShowCheckPopup = true;

        try
        {
            // Keys are the identifiers the ECU was asked about; a null value means no answer and
            // is counted in neither total.
            var map = await check(ReportProgress);
            ApplySupport(map);

            int supported = 0, unsupported = 0;
            foreach (var kv in map)
            {
                if (kv.Value == true) supported++;
                else if (kv.Value == false) unsupported++;
            }
            CheckStatus = $"{supported} supported, {unsupported} not implemented by this ECU."
                          + (_checkCancelled ? " (cancelled -- partial)" : "");
            // The "nothing could be checked" text appears only when no answers came back and no
            // progress total was ever reported.
            CheckResult = supported + unsupported == 0 && CheckTotal == 0
                ? "Nothing could be checked: this ECU's channel list has no channels that can be asked about one at a time."
                : $"{supported:N0} supported  ·  {unsupported:N0} not implemented by this ECU"
                  + (unsupported > 0
                        ? $"\n\"Hide unsupported\" now hides those {unsupported:N0} channels."
                        : "");
        }
        catch (Exception ex)
        {
            CheckStatus = "Check failed: " + ex.Message;
            CheckResult = "The check failed: " + ex.Message;
        }
        finally
        {
            // The finally block runs after success, failure and cancellation alike, so the command
            // is always re-enabled and the popup always reaches its finished state.
            IsChecking = false;
            // Progress reports may stop short of the total, so a run that ended
            // normally fills the bar itself rather than showing a stale count.
            if (!_checkCancelled && CheckTotal > 0)
                CheckDone = CheckTotal;
            if (_checkClock != null)
                CheckElapsed = $"{_checkClock.Elapsed.TotalSeconds:0} s";
            // Set last so the title and indeterminate flag switch only after the final counts and
            // elapsed time are in place.
            CheckFinished = true;
            // Raised again because the title also depends on _checkCancelled, which raises nothing
            // of its own.
            OnPropertyChanged(nameof(CheckPopupTitle));
        }
    }

    [RelayCommand]
    private void CancelCheckSupported()
    {
        // Set before invoking the cancel so the running check's finally block sees it and leaves
        // the bar at its partial count.
        _checkCancelled = true;
        CancelCheck?.Invoke();
    }

    // -- sorting -------------------------------------------------------

    private string _sortColumn = "";
    /// <summary>
    /// Empty _sortColumn means no sort: rows keep catalog order.
    /// </summary>
    private bool _sortDescending;

    public string NameHeader => Head("Name", "Name");
    public string UnitHeader => Head("Unit", "Unit");
    public string FirmwareHeader => Head("Firmware", "Firmware name");
    public string DescriptionHeader => Head("Description", "Description");
    public string TickHeader => Head("Ticked", "✓");

    /// <summary>
    /// Example: sorted by Unit descending gives "Unit ▼" for that header and plain text for the
    /// rest.
    /// </summary>
    private string Head(string key, string text)
        => _sortColumn == key ? text + (_sortDescending ? " ▼" : " ▲") : text;

    /// <summary>
    /// Clicking the current column flips direction; a new column starts ascending, except Ticked,
    /// which starts descending so ticked rows come first.
    /// </summary>
    public void SortBy(string column)
    {
        if (_sortColumn == column) _sortDescending = !_sortDescending;
        else { _sortColumn = column; _sortDescending = column == "Ticked"; }

        OnPropertyChanged(nameof(NameHeader));
        OnPropertyChanged(nameof(UnitHeader));
        OnPropertyChanged(nameof(FirmwareHeader));
        OnPropertyChanged(nameof(DescriptionHeader));
        OnPropertyChanged(nameof(TickHeader));
        Rebuild();
    }

    private IEnumerable<Variable> Sorted(IEnumerable<Variable> rows)
    {
        // Booleans sort false before true, so descending puts ticked channels on top; LINQ
        // ordering is stable, so catalog order holds inside each group.
        if (_sortColumn == "Ticked")
            return _sortDescending
                ? rows.OrderByDescending(v => v.Log)
                : rows.OrderBy(v => v.Log);

        Func<Variable, string> key = _sortColumn switch
        {
            "Name"        => v => v.Name ?? "",
            "Unit"        => v => v.Unit ?? "",
            "Firmware"    => v => v.IdName ?? "",
            "Description" => v => v.Comment ?? "",
            _             => null,
        };
        // An unknown column name leaves the rows unsorted.
        if (key == null) return rows;

        // Keep empty values last.
        var list = rows.ToList();
        // The filtered query is materialized once so both passes read the same rows; blanks are
        // appended unsorted after the sorted filled values in either direction.
        var filled  = list.Where(v => key(v).Length > 0);
        var blanks  = list.Where(v => key(v).Length == 0);
        return (_sortDescending
                ? filled.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                : filled.OrderBy(key, StringComparer.OrdinalIgnoreCase))
               .Concat(blanks);
    }

    // -- building ------------------------------------------------------

    /// <param name="sectionName">Catalog section these channels came from.</param>
    /// <param name="source">Every channel the ECU catalog offers.</param>
    /// <param name="ticked">Keys (<see cref="TickKey"/>) of channels to start ticked -- e.g. the .cfg being edited.</param>
    public ChannelLibraryViewModel(MeasCatalog meas, string sectionName, IEnumerable<Variable> source,
                                   ICollection<string> ticked, string cfgPath)
    {
        _meas = meas;
        CfgPath = cfgPath;

        // Works on copies so ticks and support answers never touch the catalog's own objects;
        // Target and Supported are set on each copy explicitly.
        SetChannels(sectionName, source.Select(Copy).ToList());
        // A channel starts ticked only if it has a name and its TickKey is in the given set.
        foreach (var v in AllChannels)
            v.Log = v.Name != null && ticked.Contains(TickKey(v));
        // Built after the initial ticks so TickedOnly and the summary already see them.
        Rebuild();
    }

    /// <summary>Stable identity for a channel across re-reads, used to remember ticks.</summary>
    public static string TickKey(Variable v)
    {
        // A null channel yields an empty key.
        if (v == null) return "";
        // A RAM channel at address zero that is not reference-only is keyed by its name alone.
        if (v.Source == VarSource.Ram && v.Address == 0 && !v.IsReferenceOnly)
            return v.Name ?? "";
        string loc = null;
        // If reading the location throws, the key falls back to the name alone.
        try { loc = v.LocationText; } catch { /* MAF table channels resolve lazily */ }
        // The \x01 separator joins name and location, so two channels with one name but different
        // locations get different keys.
        return string.IsNullOrEmpty(loc) ? (v.Name ?? "") : (v.Name + "\x01" + loc);
    }

    private static Variable Copy(Variable v)
    {
        // Target and Supported are copied across explicitly after cloning.
        var c = ChannelCatalogResolver.CloneVar(v);
        c.Target = v.Target;
        c.Supported = v.Supported;
        return c;
    }

    private void SetChannels(string sectionName, List<Variable> vars)
    {
        // Unsubscribes the old list first so replaced channels stop triggering recounts and stop
        // holding this model.
        foreach (var old in AllChannels) old.PropertyChanged -= OnVarChanged;
        AllChannels = vars;
        SectionName = sectionName;
        foreach (var v in AllChannels) v.PropertyChanged += OnVarChanged;
        // Both properties are computed from AllChannels, which raises nothing itself, so they are
        // raised by hand after a swap.
        OnPropertyChanged(nameof(HasChannels));
        OnPropertyChanged(nameof(SectionText));
    }

    private void OnVarChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only tick changes matter; they refresh the counts and summary without rebuilding the
        // rows.
        if (e.PropertyName == nameof(Variable.Log))
            Recount();
    }

    public bool CanSave => CfgPath != null;

    /// <summary>Shown by the .cfg selection window; hides logging target and save options.</summary>
    public bool IsEditor { get; init; }

    /// <summary>
    /// IsEditor is init-only, so this and the other label texts never change and need no
    /// notification.
    /// </summary>
    public string Title => IsEditor
        ? "Open / edit channel config (.cfg)"
        : "Channels";

    /// <summary>Log-loading window uses "Apply"; the editor's action is "Log these channels".</summary>
    public string ApplyText => IsEditor ? "Log these channels" : "Apply";

    public string CancelText => IsEditor ? "Close" : "Cancel";

    /// <summary>The catalog section the shown channels belong to.</summary>
    public string SectionText => HasChannels
        ? "Catalog section: " + SectionName
        : "No ECU identified yet. Open a .cfg to edit it; its channels are found in the built-in catalog.";

    public bool HasChannels => AllChannels.Count > 0;
    public string CfgLabel => CfgPath != null ? Path.GetFileName(CfgPath) : "Unsaved selection";

    // -- filtering -----------------------------------------------------

    private void Rebuild()
    {
        // The list is cleared and refilled from AllChannels on every call, so a row's position
        // always reflects the current filters and sort.
        Rows.Clear();
        var terms = TextFilter.Terms(FilterText);
        IEnumerable<Variable> rows = AllChannels;
        if (HideUnsupported)
            rows = rows.Where(v => v.Supported != false);
        if (TickedOnly)
            rows = rows.Where(v => v.Log);
        rows = rows.Where(v => TextFilter.Matches(terms, new[]
        {
            v.Name, v.IdName, v.TypeName, v.Unit, v.Comment, v.Aliases, v.LocationText
        }));
        foreach (var v in Sorted(rows))
            Rows.Add(v);
        // Recount runs after Rows is filled so the summary's shown count is current.
        Recount();
    }

    /// <summary>Stores the ECU's answers on the channels it was asked about and refreshes the list.</summary>
    public void ApplySupport(IReadOnlyDictionary<ushort, bool?> map)
    {
        // A null or empty map changes nothing and skips the rebuild.
        if (map == null || map.Count == 0) return;

        foreach (var v in AllChannels)
        {
            // Only non-reference channels read through an identifier get an answer, looked up by
            // their Did; a null answer leaves the earlier Supported value.
            if (v.IsReferenceOnly) continue;
            if (v.Source == VarSource.Did || v.Source == VarSource.DidBitfield || v.Source == VarSource.DidTable)
            {
                if (map.TryGetValue(v.Did, out var answer) && answer.HasValue)
                    v.Supported = answer;
            }
        }
        // Rebuilt so "Hide unsupported" takes effect on the new answers.
        Rebuild();
    }

    private void Recount()
    {
        int ticked = 0;
        foreach (var v in AllChannels)
            if (v.Log)
                ticked++;
        TickedCount = ticked;

        // Until any channel is known supported, the summary carries the hint to run the check.
        int unsupported = AllChannels.Count(v => v.Supported == false);
        bool anyChecked = AllChannels.Any(v => v.Supported == true);
        // Example: 400 channels, 120 shown, 5 ticked, 30 rejected with hiding on gives "120 shown
        // of 400 · 5 ticked · 30 unsupported hidden".
        Summary = $"{Rows.Count} shown of {AllChannels.Count}  ·  {TickedCount} ticked"
                  + (HideUnsupported && unsupported > 0 ? $"  ·  {unsupported} unsupported hidden" : "")
                  + (HideUnsupported && !anyChecked
                        ? "  ·  support not checked yet: run \"Check supported channels\" so this ECU's unsupported channels can be hidden"
                        : "");
    }

    [RelayCommand]
    private void TickAllShown()
    {
        // Only shown rows that are Selectable get ticked; channels hidden by the filters are left
        // as they are.
        foreach (var v in Rows)
            if (v.Selectable)
                v.Log = true;
        Recount();
    }

    [RelayCommand]
    private void TickNoneShown()
    {
        // Unticks every shown row, Selectable or not; hidden channels keep their ticks.
        foreach (var v in Rows)
            v.Log = false;
        Recount();
    }

    /// <summary>
    /// Reads AllChannels, so channels ticked but hidden by a filter are still returned and saved.
    /// </summary>
    public List<Variable> Ticked() => AllChannels.Where(v => v.Log).ToList();

    /// <summary>Loads the ECU catalog in the background if it isn't loaded yet.</summary>
    public Task EnsureCatalogAsync() => Task.Run(() => _meas.EnsureLoaded());

    /// <summary>
    /// Reads a .cfg's [LogVariables] list and ticks those channels. Channels are
    /// found by name in the catalog, so any channel of the catalog can be ticked.
    /// </summary>
    public void LoadCfg(string path)
    {
        // A file that is not a catalog profile is refused with a status message; ticks, section
        // and CfgPath stay as they were.
        if (!ProfileIo.CfgIsCatalog(path))
        {
            FileStatus = "This .cfg is paired with a master .ecu (RAM channels). Open it in Advanced RAM Logging.";
            return;
        }

        ProfileIo.ReadCfgNamesLoc(path, out var names, out var locations);
        // An empty list is refused the same way, before any ticks are cleared.
        if (names.Count == 0)
        {
            FileStatus = "This .cfg lists no channels ([LogVariables] is empty).";
            return;
        }

        int resolved = 0;
        string resolvedSection = null;
        // Prefers the current section when one is set; resolved receives how many names were found
        // and resolvedSection the section they came from.
        var channels = ChannelCatalogResolver.Resolve(
            _meas, names, locations, ref resolved, false,
            ref resolvedSection,
            prefer: string.IsNullOrEmpty(SectionName) ? null : SectionName,
            currentDid: 0);

        if (channels.Count == 0)
        {
            FileStatus = $"None of this .cfg's {names.Count} channel(s) are in the built-in catalog for the chosen make.";
            return;
        }

        // Editing a file only makes sense against the catalog its channels came
        // from -- moving to that one section also brings units and field widths,
        // which a lone channel list could not.
        if ((AllChannels.Count == 0 || !channels.Any(r => Find(AllChannels, r) != null))
            && !string.IsNullOrEmpty(resolvedSection)
            && _meas.SectionCount(resolvedSection) > 0)
            SetChannels(resolvedSection, _meas.Get(resolvedSection).Select(Copy).ToList());


        // All ticks are cleared first so that, after the file is applied, exactly its channels are
        // ticked.
        foreach (var v in AllChannels)
            v.Log = false;

        var missing = new List<Variable>();
        foreach (var ch in channels)
        {
            // Matched by name, ignoring case, together with location, and by name alone if that
            // fails.
            var shown = Find(AllChannels, ch);
            if (shown != null)
                shown.Log = true;
            else
            {
                // A resolved channel with no match here is ticked on its own copy and put ahead of
                // the section's channels.
                ch.Log = true;
                missing.Add(ch);
            }
        }
        // A file whose world differs from this section's still works -- its
        // channels ride along as extra rows rather than being dropped.
        if (missing.Count > 0)
            SetChannels(SectionName, missing.Concat(AllChannels).ToList());

        // CfgPath changes only once the file has been applied, so every refused file keeps the
        // previous path.
        CfgPath = path;

        // Example: 50 names with 47 resolved reports "47 channel(s), 3 not found in the catalog
        // (left out)".
        int skipped = names.Count - resolved;
        FileStatus = $"Opened {Path.GetFileName(path)}: {resolved} channel(s)"
                     + (skipped > 0 ? $", {skipped} not found in the catalog (left out)" : "")
                     + ".";
        Rebuild();
    }

    /// <summary>The catalog entry a line read from a file refers to.</summary>
    private static Variable Find(IReadOnlyList<Variable> list, Variable r)
        => list.FirstOrDefault(v => string.Equals(v.Name, r.Name, StringComparison.OrdinalIgnoreCase)
                                    && v.LocationText == r.LocationText)
           ?? list.FirstOrDefault(v => string.Equals(v.Name, r.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Saves the ticked channels to a .cfg.
    /// </summary>
    public bool SaveCfg(string path)
    {
        // With nothing ticked, no file is written and CfgPath keeps its old value.
        var ticked = Ticked();
        if (ticked.Count == 0)
        {
            FileStatus = "Tick at least one channel before saving.";
            return false;
        }

        try
        {
            ProfileIo.SaveCfg(path, null, ticked, 10);
            // The path is adopted only after the write succeeds; a failure is reported in
            // FileStatus and returns false instead of throwing.
            CfgPath = path;
            FileStatus = $"Saved {ticked.Count} channel(s) to {Path.GetFileName(path)}.";
            return true;
        }
        catch (Exception ex)
        {
            FileStatus = "Save failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Stop listening for tick changes. The view must call this when it closes
    /// or the window stays tied to this object and never goes away.
    /// </summary>
    public void Detach()
    {
        // Only the current list is still subscribed, since SetChannels unsubscribes every list it
        // replaces.
        foreach (var v in AllChannels)
            v.PropertyChanged -= OnVarChanged;
    }
}
