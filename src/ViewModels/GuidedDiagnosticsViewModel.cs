/*
 * Loads every DTC/dossier entry from GffCatalog on a background task at construction, derives the
 * platform list, and re-filters the bound Dossiers collection whenever the search text or platform
 * changes. Selecting a row bumps a token and loads that entry's detail off the UI thread; the
 * results are applied only if no newer selection has happened meanwhile. The detail load ends by
 * parsing the dossier's tree XML into a node dictionary. A small wizard walks that dictionary,
 * keeping a history stack for back and restart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Diagnostics;

namespace J2534RamLogger.Avalonia.ViewModels;

// Lists the guided fault dossiers from GffCatalog and shows the selected dossier's details:
// repair procedure, conditions, setpoints, figures and its guided decision tree.
public sealed partial class GuidedDiagnosticsViewModel : ViewModelBase
{
    /// <summary>
    /// Doubles as a sentinel: ApplyFilter treats this exact string as "no platform filter", and
    /// RebuildPlatformOptions always keeps it first in PlatformOptions.
    /// </summary>
    private const string AllPlatforms = "All platforms";
    /// <summary>
    /// ApplyFilter still counts matches past the cap, so the status line reports the true total;
    /// for example, 2500 matches show 2,000 rows and read "first 2,000 of 2,500".
    /// </summary>
    private const int MaxShown = 2000; // cap list size.

    private readonly GffCatalog _gff = new();
    private List<GffDtcEntry> _all = new();
    private int _loadToken; // only the latest selection's results are applied.

    public ObservableCollection<DossierRow> Dossiers { get; } = new();
    public ObservableCollection<string> PlatformOptions { get; } = new() { AllPlatforms };

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _selectedPlatform = AllPlatforms;
    [ObservableProperty] private string _statusText = "Loading guided fault dossiers…";
    [ObservableProperty] private DossierRow? _selectedRow;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private bool _hasSelection;

    // Detail pane
    [ObservableProperty] private string _detailTitle = "";
    [ObservableProperty] private string _detailDtc = "";
    [ObservableProperty] private string _detailPlatforms = "";
    [ObservableProperty] private string _detailEcus = "";
    [ObservableProperty] private bool _hasEcus;
    [ObservableProperty] private string _detailLinked = "";
    [ObservableProperty] private bool _hasLinked;
    [ObservableProperty] private bool _hasSetpoints;
    [ObservableProperty] private bool _hasBoundSetpoints;
    [ObservableProperty] private bool _hasFigures;

    public ObservableCollection<DetailSection> DetailSections { get; } = new();
    public ObservableCollection<SetpointRow> DetailSetpoints { get; } = new();
    public ObservableCollection<BoundSetpointRow> DetailBoundSetpoints { get; } = new();
    public ObservableCollection<FigureRow> DetailFigures { get; } = new();

    // Guided-tree wizard
    [ObservableProperty] private bool _hasTree;
    [ObservableProperty] private string _treeStepTitle = "";
    [ObservableProperty] private string _treeStepMeta = "";
    [ObservableProperty] private string _treeBreadcrumb = "";
    public ObservableCollection<TreeAnswer> TreeAnswers { get; } = new();

    /// <summary>
    /// Keyed by node id; ShowTreeNode treats an id missing from here as the end of the procedure,
    /// so an answer pointing at an unknown id ends the walk instead of failing.
    /// </summary>
    private Dictionary<string, GuidedTreeNode> _treeNodes = new();
    /// <summary>
    /// Holds the ids of earlier steps; its depth gives the breadcrumb's step number and enables
    /// TreeBack.
    /// </summary>
    private readonly Stack<string> _treeHistory = new();
    private string _treeCurrent = "";
    private string _treeEntry = "";

    /// <summary>
    /// Fire-and-forget is acceptable here because LoadAsync catches its own exceptions and reports
    /// them through StatusText.
    /// </summary>
    public GuidedDiagnosticsViewModel() { _ = LoadAsync(); }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var all = new List<GffDtcEntry>();
            // The catalog read runs on the thread pool into a captured local; _all is replaced
            // only after the await, back on the calling context.
            await Task.Run(() => all = _gff.AllDtcEntries());
            _all = all;
            // IsLoaded is set before ApplyFilter because ApplyFilter leaves StatusText alone when
            // nothing is loaded, so the "no dossiers" message below is what remains.
            IsLoaded = _all.Count > 0;
            RebuildPlatformOptions();
            ApplyFilter();
            StatusText = IsLoaded
                ? $"{_all.Count:N0} DTC/dossier pairs loaded from GffCatalog."
                : "No guided dossiers found under \"" + AppData.DataDir +
                  "\" — gff_dossiers.csv.gz missing, empty, or the folder moved." +
                  (_gff.Error.Length > 0 ? "  (" + _gff.Error + ")" : "");
        }
        catch (Exception ex)
        {
            StatusText = "Load failed: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    // Union of distinct platform names.
    private void RebuildPlatformOptions()
    {
        // The case-insensitive sorted set collapses "abc" and "ABC" into one option (the first
        // seen is kept) and yields the options alphabetically.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in _all)
        {
            var platforms = e.Dossier?.Platforms ?? "";
            if (platforms.Length == 0) continue;
            // The same three separators as PlatformMatches, so every offered option can actually
            // match; "A, B|C" yields A, B and C.
            foreach (var p in platforms.Split(new[] { ',', ';', '|' }))
            {
                var t = p.Trim();
                if (t.Length > 0) set.Add(t);
            }
        }
        var prev = SelectedPlatform;
        PlatformOptions.Clear();
        PlatformOptions.Add(AllPlatforms);
        foreach (var p in set) PlatformOptions.Add(p);
        // Keeps the previous choice only if an exactly equal string is still offered; otherwise it
        // falls back to all platforms, which re-runs ApplyFilter through the change handler.
        SelectedPlatform = PlatformOptions.Contains(prev) ? prev : AllPlatforms;
    }

    private void ApplyFilter()
    {
        var q = (SearchText ?? "").Trim();
        var plat = SelectedPlatform == AllPlatforms ? null : SelectedPlatform;
        Dossiers.Clear();
        int total = 0;
        foreach (var e in _all)
        {
            var platforms = e.Dossier?.Platforms ?? "";
            var title = e.Dossier?.Title ?? "";
            if (plat != null && !PlatformMatches(platforms, plat)) continue;
            // Text search is a case-insensitive substring test against the DTC, the title or the
            // raw platforms string; an entry must pass the platform test as well.
            if (q.Length > 0 && !(Contains(e.Dtc, q) || Contains(title, q) || Contains(platforms, q)))
                continue;
            total++;
            // Counting continues past the cap so the status can report the full match count.
            if (Dossiers.Count >= MaxShown) continue;
            Dossiers.Add(new DossierRow { Entry = e });
        }
        if (!IsLoaded) return;
        var platNote = plat != null ? "  ·  " + plat : "";
        var txtNote = q.Length > 0 ? "  ·  \"" + q + "\"" : "";
        var shown = Math.Min(total, MaxShown);
        StatusText = total > MaxShown
            ? $"Showing first {shown:N0} of {total:N0} matching dossiers{platNote}{txtNote} — narrow the search to see the rest."
            : $"{total:N0} of {_all.Count:N0} dossiers{platNote}{txtNote}";
    }

    /// <summary>
    /// An empty field never matches; callers only pass a non-empty query.
    /// </summary>
    private static bool Contains(string s, string q) =>
        s.Length > 0 && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Matches whole separated tokens, not substrings, so "X1" does not match "X10, X2".
    /// </summary>
    private static bool PlatformMatches(string platforms, string plat)
    {
        if (platforms.Length == 0) return false;
        foreach (var p in platforms.Split(new[] { ',', ';', '|' }))
            if (p.Trim().Equals(plat, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSelectedPlatformChanged(string value) => ApplyFilter();

    partial void OnSelectedRowChanged(DossierRow? value)
    {
        HasSelection = value != null;
        // The token is bumped even when the selection is cleared, so a detail load still in flight
        // for the old row is discarded.
        var token = ++_loadToken;
        if (value == null) { ClearDetail(); return; }
        _ = LoadDetailAsync(value.Entry, token);
    }

    private void ClearDetail()
    {
        DetailTitle = DetailDtc = DetailPlatforms = DetailEcus = DetailLinked = "";
        HasEcus = HasLinked = false;
        DetailSections.Clear();
        DetailSetpoints.Clear();
        DetailBoundSetpoints.Clear();
        DetailFigures.Clear();
        HasSetpoints = HasBoundSetpoints = HasFigures = false;
        ClearTree();
    }

    private void ClearTree()
    {
        HasTree = false;
        TreeStepTitle = TreeStepMeta = TreeBreadcrumb = "";
        TreeAnswers.Clear();
        _treeNodes = new Dictionary<string, GuidedTreeNode>();
        _treeHistory.Clear();
        _treeCurrent = _treeEntry = "";
        // TreeBack's enabled state depends on the history count, so the command must be re-queried
        // after the history is emptied.
        TreeBackCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadDetailAsync(GffDtcEntry entry, int token)
    {
        // The trimmed, upper-cased code is used for every catalog lookup and for the header.
        var dtc = entry.Dtc.Trim().ToUpperInvariant();
        var d = entry.Dossier;
        GffCatalog.FaultInfo? fi = null;
        var setpoints = new List<Setpoint>();
        var bound = new List<GffCatalog.BoundSetpoint>();
        var images = new List<GffCatalog.GffImage>();
        string? treeXml = null;

        // All catalog lookups share one background task and write into captured locals, which are
        // read only after the await.
        await Task.Run(() =>
        {
            fi = _gff.FaultInfoFor(dtc);                      // repair procedure, ECU list, counts
            if (d != null) setpoints = _gff.SetpointsFor(d.DiId);            // dossier setpoints (DI-keyed)
            if (d != null) bound.AddRange(_gff.BoundForDi(d.DiId));          // bound setpoints keyed by DI
            // DI-keyed bound setpoints take precedence; DTC-keyed ones are used only when there is
            // no dossier or the DI lookup returned none.
            if (bound.Count == 0) bound.AddRange(_gff.BoundForDtc(dtc));     // fall back: bound setpoints keyed by DTC
            images = _gff.ImagesForDtc(dtc);                    // figures for this DTC
            if (d != null && d.TreeFile.Length > 0) treeXml = _gff.TreeXml(d.TreeFile);
        });

        if (token != _loadToken) return; // a newer selection superseded this one

        // Header fields.
        DetailDtc = dtc;
        // Falls back to "DTC " plus the code when the dossier is missing or has no title.
        DetailTitle = d != null && d.Title.Length > 0 ? d.Title : "DTC " + dtc;
        DetailPlatforms = d?.Platforms ?? "";
        // A semicolon list "A;B" is shown as "A, B"; a null fi leaves it empty, which hides the
        // ECU line.
        DetailEcus = fi?.Ecus.Replace(";", ", ") ?? "";
        HasEcus = DetailEcus.Length > 0;

        DetailSections.Clear();
        // The repair procedure, when present, is always the first section, ahead of the dossier's
        // own sections.
        if (fi is { RepairProcedure.Length: > 0 })
            DetailSections.Add(new DetailSection { Header = "Repair procedure", Body = fi.RepairProcedure });
        if (d is not null)
        {
            AddSection(d.Preconditions, "Preconditions");
            AddSection(d.FaultSetConditions, "Fault-set conditions");
            AddSection(d.FaultEffects, "Fault effects");
            AddSection(d.Tools, "Special tools");
            AddSection(d.MaintenanceLink, "Maintenance procedure");
        }

        var links = new List<string>();
        if (fi is not null)
        {
            // Zero counts are omitted and the noun is pluralised, so 1 gives "1 actuator test" and
            // 3 gives "3 actuator tests".
            if (fi.NActuators > 0) links.Add($"{fi.NActuators} actuator test{(fi.NActuators == 1 ? "" : "s")}");
            if (fi.NImages > 0) links.Add($"{fi.NImages} figure{(fi.NImages == 1 ? "" : "s")}");
            if (fi.NSetpoints > 0) links.Add($"{fi.NSetpoints} setpoint{(fi.NSetpoints == 1 ? "" : "s")}");
        }
        DetailLinked = links.Count > 0 ? "Linked: " + string.Join(", ", links) : "";
        HasLinked = DetailLinked.Length > 0;

        // Dossier setpoints.
        DetailSetpoints.Clear();
        foreach (var s in setpoints) DetailSetpoints.Add(new SetpointRow { Setpoint = s });
        HasSetpoints = DetailSetpoints.Count > 0;

        // Setpoints bound to this dossier or DTC.
        DetailBoundSetpoints.Clear();
        foreach (var b in bound) DetailBoundSetpoints.Add(new BoundSetpointRow { Bound = b });
        HasBoundSetpoints = DetailBoundSetpoints.Count > 0;

        // Figures.
        DetailFigures.Clear();
        foreach (var i in images) DetailFigures.Add(new FigureRow { Image = i });
        HasFigures = DetailFigures.Count > 0;

        // Guided tree.
        ApplyTree(d?.TreeFile ?? "", treeXml);
    }

    private void AddSection(string body, string header)
    {
        // Empty bodies are skipped, so no header appears without text.
        if (body.Length > 0) DetailSections.Add(new DetailSection { Header = header, Body = body });
    }

    private void ApplyTree(string treeFile, string? xml)
    {
        // Clears the previous tree and its history first, so no stale steps survive a new
        // selection.
        ClearTree();
        // A dossier without a tree file shows no wizard and no message.
        if (treeFile.Length == 0) return;
        if (string.IsNullOrEmpty(xml))
        {
            TreeStepTitle = "Decision tree not available";
            TreeStepMeta = "\"" + treeFile + "\" wasn't found in gff_trees.pack.gz.";
            return;
        }
        // The parser returns the node map plus an entry hint, which PickEntry uses to choose the
        // starting node.
        _treeNodes = GuidedTreeParser.Parse(xml, out var entryHint);
        HasTree = _treeNodes.Count > 0;
        if (!HasTree)
        {
            TreeStepTitle = "Decision tree not available";
            TreeStepMeta = "The tree file parsed to zero usable steps.";
            return;
        }
        // The entry id is remembered so TreeRestart can return to it.
        _treeEntry = GuidedTreeParser.PickEntry(_treeNodes, entryHint);
        ShowTreeNode(_treeEntry);
    }

    private bool CanTreeGoBack => _treeHistory.Count > 0;

    /// <summary>
    /// The CanExecute state is refreshed in ShowTreeNode and ClearTree, the two places where
    /// history changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTreeGoBack))]
    private void TreeBack()
    {
        if (_treeHistory.Count == 0) return;
        // Pops before showing, and ShowTreeNode never pushes, so going back shortens the history
        // and lowers the step number by one.
        ShowTreeNode(_treeHistory.Pop());
    }

    [RelayCommand]
    private void TreeRestart()
    {
        // With history emptied, the breadcrumb returns to "Step 1".
        _treeHistory.Clear();
        // No entry exists when no tree was loaded, so restart then does nothing.
        if (_treeEntry.Length > 0) ShowTreeNode(_treeEntry);
    }

    private void GoToNode(string nodeId)
    {
        // The current step is pushed only if one is showing and the answer leads elsewhere; an
        // answer looping to the same node adds no history.
        if (_treeCurrent.Length > 0 && nodeId != _treeCurrent) _treeHistory.Push(_treeCurrent);
        ShowTreeNode(nodeId);
    }

    private void ShowTreeNode(string id)
    {
        _treeCurrent = id;
        TreeBackCommand.NotifyCanExecuteChanged();
        // Step number is history depth plus one, so after two answers it reads "Step 3".
        TreeBreadcrumb = "Step " + (_treeHistory.Count + 1);
        TreeAnswers.Clear();

        if (!_treeNodes.TryGetValue(id, out var node))
        {
            TreeStepTitle = "End of procedure.";
            TreeStepMeta = "No further steps in the tree data.";
            return;
        }
        // Untitled steps get a generic title: "otx" nodes are labelled as automated, all others as
        // "(step)".
        TreeStepTitle = node.Title.Length > 0 ? node.Title
            : node.Type == "otx" ? "(automated diagnostic step)" : "(step)";
        TreeStepMeta = node.Type == "solution" ? "Solution / diagnosis"
            : "Step type: " + (node.Type.Length > 0 ? node.Type : "?");

        // A node with no answers is a leaf; it keeps its title and marks the branch as ended.
        if (node.Answers.Count == 0)
        {
            TreeStepMeta += "  —  end of this branch.";
            return;
        }
        // Each answer gets its own command capturing its target id, which calls GoToNode when
        // chosen.
        foreach (var (label, next) in node.Answers)
        {
            TreeAnswers.Add(new TreeAnswer
            {
                Label = label,
                SelectCommand = new RelayCommand(() => GoToNode(next))
            });
        }
    }
}
