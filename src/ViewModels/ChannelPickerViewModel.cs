/*
 * Lets the user pick which channels to log from a definition file, a saved selection file or the
 * caller's current list, and shows them as tickable rows. The view model keeps the full list in
 * _all and the ticks as a set of keys built by KeyOf. Each ChannelRow reports its tick changes
 * back through a callback, and Populate rebuilds the visible rows from those two whenever the
 * list, the filter or the ticked-only switch changes. Loading an .ecu records its SHA-256 and
 * identity, saving writes the ticked channels with the master path and sample rate, and Ok
 * snapshots the selection before raising RequestClose.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class ChannelRow : ObservableObject
{
    /// <summary>
    /// Supplied by the view model, which uses it to add or remove this row's key in its tick set.
    /// </summary>
    private readonly Action<ChannelRow> _onToggled;

    public Variable Var { get; }
    public string Name => Var.Name;
    public string IdName => Var.IdName;
    public string TypeName => Var.TypeName;
    public string Unit => Var.Unit;
    public string Description => Var.Comment;

    [ObservableProperty] private bool _isChecked;

    public ChannelRow(Variable v, bool isChecked, Action<ChannelRow> onToggled)
    {
        Var = v;
        // The backing field is set directly, so building a row with its initial tick does not call
        // _onToggled.
        _isChecked = isChecked;
        _onToggled = onToggled;
    }

    /// <summary>
    /// The generated setter calls this only when the value really changes, so ticking an already
    /// ticked row does nothing.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        _onToggled(this);
    }
}

public sealed partial class ChannelPickerViewModel : ViewModelBase
{
    /// <summary>
    /// Used only by LoadCfg, to rebuild the channel list when a catalog-style .cfg's names match
    /// nothing already loaded.
    /// </summary>
    private readonly MeasCatalog _catalogForResolve;

    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private bool _showTickedOnly;
    [ObservableProperty] private int _checkedCount;
    [ObservableProperty] private string _statusText = "Import an ECU master (.ecu/.a2l) or load a saved .cfg selection.";

    private string? _masterPath;

    public string? EditingCfgPath { get; private set; }
    public string? LastSavedCfg { get; private set; }
    public string? ResultEcuPath => _masterPath;
    public string ResultEcuSha { get; private set; } = "(no .ecu)";
    public AswFileIdentity? ResultIdentity { get; private set; }
    /// <summary>
    /// Passed unchanged to SaveCfg as the sample rate written into the .cfg.
    /// </summary>
    public int CfgSamplesPerSec { get; set; } = 10;

    public bool Confirmed { get; private set; }
    public List<Variable> Selected { get; private set; } = new();

    private List<Variable> _all = new();
    /// <summary>
    /// Holds keys from KeyOf, compared case-insensitively, and also bare names from a .cfg that
    /// matched no channel, so its count can exceed the ticked rows.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<ChannelRow> Rows { get; } = new();

    public ChannelPickerViewModel(MeasCatalog catalogForResolve)
    {
        _catalogForResolve = catalogForResolve;
    }

    /// <summary>
    /// A RAM channel with address 0 that is not reference-only counts as having no location, so its
    /// key is just its name.
    /// </summary>
    private static bool HasLocation(Variable? v) => v != null && (v.Source != VarSource.Ram || v.Address != 0 || v.IsReferenceOnly);

    /// <summary>
    /// Two channels with the same name at different locations get different keys and can be ticked
    /// separately. For example, name "A" with location text "L" gives "A\x01L", while a channel
    /// without a location, or one whose location text is empty or throws, keys as plain "A". Null
    /// gives an empty string.
    /// </summary>
    private static string KeyOf(Variable? v)
    {
        if (v == null)
            return "";
        if (!HasLocation(v))
            return v.Name ?? "";
        string? loc = null;
        try { loc = v.LocationText; } catch { }
        return !string.IsNullOrEmpty(loc) ? v.Name + "\x01" + loc : v.Name ?? "";
    }

    /// <summary>
    /// Ticks the first channel whose name matches, ignoring case. A name with no match is stored as
    /// is, so it ticks nothing unless a location-less channel of that name appears later.
    /// </summary>
    private void CheckNames(IEnumerable<string>? names)
    {
        if (names == null)
            return;
        foreach (var n in names)
        {
            if (string.IsNullOrEmpty(n))
                continue;
            Variable? match = null;
            foreach (var v in _all)
                if (string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase)) { match = v; break; }
            _checked.Add(match != null ? KeyOf(match) : n);
        }
    }

    private static List<Variable> LoadDef(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is compared in lower case, and anything other than .a2l is read as an
        // .ecu.
        return ext == ".a2l" ? A2LParser.Parse(path) : ProfileIo.LoadEcu(path);
    }

    private List<Variable> LoadDefWithIdentity(string path)
    {
        var channels = LoadDef(path);
        bool isEcu = Path.GetExtension(path).ToLowerInvariant() != ".a2l";
        // ProfileIo.LastSimosComm is read right after LoadDef, so it reflects ProfileIo's state
        // after this load. An .a2l never gets an identity or a hash.
        ResultIdentity = (isEcu && ProfileIo.LastSimosComm != null) ? AswFileIdentity.From(ProfileIo.LastSimosComm) : null;
        ResultEcuSha = isEcu ? Sha256OfFile(path) : "(no .ecu)";
        return channels;
    }

    private static string Sha256OfFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Lower-case hex of the 32-byte digest, which is 64 characters. Read errors give a
            // marker string instead of throwing.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch
        {
            return "(unreadable .ecu)";
        }
    }

    private void ClearIdentity()
    {
        ResultIdentity = null;
        ResultEcuSha = "(no .ecu)";
    }

    public void ImportMaster(string path)
    {
        try
        {
            // LoadDefWithIdentity overwrites the identity and hash even when it finds nothing, so
            // both are saved here and put back if the file yields no channels.
            var prevIdentity = ResultIdentity;
            string prevSha = ResultEcuSha;
            List<Variable> vars = LoadDefWithIdentity(path);
            if (vars == null || vars.Count == 0)
            {
                ResultIdentity = prevIdentity;
                ResultEcuSha = prevSha;
                StatusText = "No loggable channels found in that file.";
                return;
            }
            // Carry over whatever was already checked (e.g. channels picked before the first
            // import), by NAME. Matching by full identity (e.g. Name+Address) would drop these
            // silently because the first import replaces the whole list with different addresses.
            var carryNames = new List<string>();
            // This must run before _all is replaced, because SelectedList filters the old list.
            foreach (var v in SelectedList())
                if (!string.IsNullOrEmpty(v.Name))
                    carryNames.Add(v.Name);
            _all = vars;
            _masterPath = path;
            EditingCfgPath = null; // a new master has no .cfg yet
            // The ticks are rebuilt only from the carried names, so any location-specific ticks
            // become ticks on the first channel with that name.
            _checked.Clear();
            int kept = 0;
            var notFound = new List<string>();
            foreach (var n in carryNames)
            {
                Variable? match = null;
                foreach (var v in vars)
                    if (string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase)) { match = v; break; }
                if (match != null)
                {
                    _checked.Add(KeyOf(match));
                    kept++;
                }
                else
                {
                    notFound.Add(n);
                }
            }
            Populate();
            StatusText = $"{vars.Count:N0} channel(s) loaded from {Path.GetFileName(path)}.";
            if (carryNames.Count > 0)
            {
                // With 7 names missing, the first 5 are listed, followed by "and 2 more".
                StatusText = StatusText
                    + $" {kept} of {carryNames.Count} ticked channel(s) kept (matched by name)"
                    + (notFound.Count > 0 ? "; not in this file: " + string.Join(", ", notFound.GetRange(0, Math.Min(5, notFound.Count))) + (notFound.Count > 5 ? $" and {notFound.Count - 5} more" : "") : "")
                    + ".";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Import failed: " + ex.Message;
        }
    }

    public void SeedFrom(IList<Variable> current, string? masterPath, string? cfgPath)
    {
        // Tries the saved .cfg first, then the master file, and finally shows the current list
        // itself.
        if (current == null || current.Count == 0)
            return;
        // A saved .cfg IS the selection -- it already knows which master it belongs to, so it
        // wins over the live selection. Only fall back to seeding from `current` when the
        // .cfg is missing or yields nothing.
        if (!string.IsNullOrEmpty(cfgPath) && File.Exists(cfgPath))
        {
            LoadCfg(cfgPath);
            // The .cfg counts as loaded only if it set EditingCfgPath, produced channels and
            // ticked at least one key. Otherwise the master is tried.
            if (EditingCfgPath != null && _all.Count > 0 && _checked.Count > 0)
                return;
        }
        if (!string.IsNullOrEmpty(masterPath) && File.Exists(masterPath))
        {
            ImportMaster(masterPath);
            if (_all.Count > 0)
            {
                // The name-based carry-over from ImportMaster is replaced by keys of the current
                // list. A current channel ticks a master row only if its name and location text
                // both match, or if neither has a location.
                _checked.Clear();
                foreach (var v in current)
                    _checked.Add(KeyOf(v));
                Populate();
                StatusText = $"{_all.Count:N0} channel(s) from {Path.GetFileName(masterPath)}, {_checked.Count} ticked (your current selection).";
                return;
            }
        }
        // The caller's list is copied, so later changes to it do not alter the rows here.
        _all = new List<Variable>(current);
        _masterPath = null;
        EditingCfgPath = null;
        ClearIdentity();
        _checked.Clear();
        foreach (var v in current)
            _checked.Add(KeyOf(v));
        Populate();
        StatusText = $"{_all.Count:N0} channel(s) currently loaded, all ticked. Import the .ecu they came from to pick others.";
    }

    public void LoadCfg(string path)
    {
        try
        {
            // A catalog-style .cfg holds only channel names. The other kind names its master file,
            // which is loaded first.
            if (ProfileIo.CfgIsCatalog(path))
            {
                var names = ProfileIo.ReadCfgNames(path);
                _checked.Clear();
                CheckNames(names);
                EditingCfgPath = path;
                int hitsCfg = 0;
                foreach (var v in _all)
                    if (_checked.Contains(KeyOf(v))) hitsCfg++;
                // Nothing matched the current list: rebuild the channels from the built-in catalog.
                if (hitsCfg == 0 && names.Count > 0 && _catalogForResolve != null)
                {
                    int unresolved = 0;
                    string xrefUnresolved = "";
                    // The unresolved count and text are filled in by the resolver but are not used
                    // further here.
                    var fromCat = ChannelCatalogResolver.Resolve(_catalogForResolve, names, null, ref unresolved, false, ref xrefUnresolved);
                    if (fromCat.Count > 0)
                    {
                        _all = fromCat;
                        _masterPath = null;
                        hitsCfg = fromCat.Count;
                        ClearIdentity();
                        _checked.Clear();
                        // Every resolved channel is ticked, because the .cfg asked for all of
                        // them.
                        foreach (var v in fromCat) _checked.Add(KeyOf(v));
                    }
                }
                Populate();
                StatusText = names.Count == 0
                    ? "This .cfg doesn't list any channels -- its [LogVariables] section is empty."
                    : hitsCfg == 0
                        ? $"This .cfg's {names.Count} channel(s) aren't in the built-in library and it names no .ecu -- import the .ecu these channels come from, then Load .cfg again."
                        : $"{hitsCfg} of {names.Count} channel(s) loaded from the built-in library.";
                return;
            }
            // Gives the master path to use, the name written in the .cfg, and whether that named
            // file exists. When it doesn't exist, a different file may still be returned.
            var master = ProfileIo.ResolveCfgEcu(path, out string? named, out bool namedExists);
            if (master == null)
            {
                StatusText = $"Couldn't find the .ecu/.a2l this .cfg references ({named ?? "none"}) -- use Import to pick it, then Load .cfg again.";
                return;
            }
            _all = LoadDefWithIdentity(master);
            _masterPath = master;
            _checked.Clear();
            CheckNames(ProfileIo.ReadCfgNames(path));
            EditingCfgPath = path;
            Populate();
            StatusText = $"Loaded {_all.Count:N0} channel(s) from {Path.GetFileName(master)}, {_checked.Count} ticked from the .cfg.";
            if (!namedExists && !string.IsNullOrWhiteSpace(named))
                StatusText += $" NOTE: the .cfg names \"{named}\", which wasn't found, so {master} was used instead. If that is the wrong file, Import the right .ecu and save the .cfg again.";
        }
        catch (Exception ex)
        {
            StatusText = "Load .cfg failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps the order of _all, not the order of ticking. Stored names that match no channel add
    /// nothing.
    /// </summary>
    private List<Variable> SelectedList()
    {
        var sel = new List<Variable>();
        foreach (var v in _all)
            if (_checked.Contains(KeyOf(v)))
                sel.Add(v);
        return sel;
    }

    public bool SaveCurrent()
    {
        // Returns false when no .cfg is being edited, as after a new import, so the caller must
        // fall back to SaveAs.
        if (string.IsNullOrEmpty(EditingCfgPath))
            return false;
        return SaveTo(EditingCfgPath);
    }

    public bool SaveAs(string path)
    {
        return SaveTo(path);
    }

    private bool SaveTo(string path)
    {
        var sel = SelectedList();
        if (sel.Count == 0)
        {
            StatusText = "Check some channels first.";
            return false;
        }
        try
        {
            // On success the written file becomes the .cfg being edited, so later SaveCurrent
            // calls write to it.
            ProfileIo.SaveCfg(path, _masterPath, sel, CfgSamplesPerSec);
            EditingCfgPath = path;
            LastSavedCfg = path;
            StatusText = $"{sel.Count} channel(s) saved to {Path.GetFileName(path)}.";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = "Save .cfg failed: " + ex.Message;
            return false;
        }
    }

    [RelayCommand]
    private void CheckShown()
    {
        // Affects only the rows currently shown, meaning those that pass the filter and fall
        // within the 2000-row cap. Each change goes through OnRowToggled.
        foreach (var row in Rows)
            row.IsChecked = true;
    }

    [RelayCommand]
    private void UncheckShown()
    {
        foreach (var row in Rows)
            row.IsChecked = false;
    }

    private void OnRowToggled(ChannelRow row)
    {
        string k = KeyOf(row.Var);
        if (row.IsChecked)
            _checked.Add(k);
        else
            _checked.Remove(k);
        // Counts keys, not rows, so unmatched names loaded from a .cfg are included.
        CheckedCount = _checked.Count;
    }

    public event Action? RequestClose;

    [RelayCommand]
    private void Ok()
    {
        // A snapshot is taken, so the caller's result doesn't change when the picker's state is
        // touched later.
        Selected = SelectedList();
        Confirmed = true;
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        Confirmed = false;
        RequestClose?.Invoke();
    }

    private void Populate()
    {
        // All rows are rebuilt. Each new row starts with its tick read from _checked, so ticks
        // survive filtering.
        Rows.Clear();
        // Terms, not the raw string: typing two words must not have to match as
        // one contiguous phrase
        string[] terms = TextFilter.Terms(FilterText);
        int shown = 0;
        foreach (var v in _all)
        {
            bool ticked = _checked.Contains(KeyOf(v));
            if (ShowTickedOnly && !ticked)
                continue;
            if (!TextFilter.Matches(terms, v.Name, v.IdName, v.TypeName, v.Unit, v.Comment, v.Aliases, v.LocationText))
                continue;
            // At most 2000 rows are shown, and later matches stay hidden until the filter narrows
            // the list.
            if (shown >= 2000) break;
            Rows.Add(new ChannelRow(v, ticked, OnRowToggled));
            shown++;
        }
        CheckedCount = _checked.Count;
    }

    /// <summary>
    /// Every change to the filter text rebuilds the rows.
    /// </summary>
    partial void OnFilterTextChanged(string value) => Populate();
    partial void OnShowTickedOnlyChanged(bool value) => Populate();
}
