/*
 * Loads a control unit's actuator tests and adaptation rows from the catalog on a background
 * thread, either for a preset platform/ECU pair or for a typed identity, and keeps them unfiltered
 * in _all. Populate rebuilds the grouped, filtered view whenever the data, category or search text
 * changes. Selecting a row builds its detail text off the UI thread and re-queries the run
 * command. A run goes through RunWithAutoConnect, which may open and later close the connection,
 * and through CheckModuleMatches, which reads the connected unit's identity before any request
 * frame is sent. IsBusy is shared by every load and run and gates all three commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class ActuatorTestsViewModel : ViewModelBase
{
    // Preset ECUs are platform + ECU-name pairs.
    private static readonly ActuatorEcuPreset[] Presets =
    {
        new() { Label = "Audi/VW · Bosch MG1CS002 engine (S4/S5 B9, AU49X)", Platform = "AU49X", Ecu = "BV_EnginContrModul1UDS", Make = Make.Vag },
        new() { Label = "Porsche Taycan (J1) · engine/PT control module", Platform = "J1", Ecu = "BV_EnginContrModul1UDS", Make = Make.Porsche },
        new() { Label = "Porsche 992 · chassis / air-suspension control (PASM)", Platform = "992", Ecu = "BV_ChassContrUDS", Make = Make.Porsche },
    };

    /// <summary>
    /// These strings are both the category picker's items and the values Populate compares
    /// SelectedCategory against; CatAll matches neither filter, so every row passes.
    /// </summary>
    private const string CatTests = "Actuator tests";
    private const string CatAdapt = "Adaptation / basic settings";
    private const string CatAll = "All";

    /// <summary>
    /// Shared by catalog loading, detail building, module checks and result display, and called
    /// from thread-pool threads in all of them.
    /// </summary>
    private readonly ActuatorCatalog _cat = new();
    /// <summary>
    /// Holds the unfiltered rows of the last load; a failed load replaces it with an empty list, so
    /// Populate shows the "no module loaded" summary.
    /// </summary>
    private List<ActuatorTest> _all = new();
    private int _busyCount;
    private int _loadGen;

    public ActuatorTestsViewModel()
    {
        // Setting the backing field bypasses OnSelectedCategoryChanged, so Populate does not run
        // before any data exists.
        _selectedCategory = CatTests;
        // CanRun reads the connection's SupportsUds, so the run command is re-queried each time
        // the connection opens or closes.
        ConnectionService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectionService.IsConnected)) RunTestCommand.NotifyCanExecuteChanged();
        };
        // The constructor cannot await; catalog exceptions are caught inside InitializeAsync.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        IsBusy = ++_busyCount > 0;
        Post("Loading actuator catalog (ActuatorCatalog: autoselect index + fleet routine/param tables)…");
        try
        {
            // A load problem either throws or leaves Loaded false with Error set; both paths end
            // in CatalogStatusText.
            await Task.Run(() => _cat.EnsureLoaded());
            CatalogStatusText = _cat.Loaded
                ? "Actuator catalog loaded."
                : "Actuator catalog NOT loaded (" + (_cat.Error.Length > 0 ? _cat.Error : "unknown reason") + ") — check " + AppData.DataDir;
            Post(CatalogStatusText);
        }
        catch (Exception ex) { CatalogStatusText = "Catalog load failed: " + ex.Message; Post(CatalogStatusText); }
        finally { IsBusy = --_busyCount > 0; }

        // default selection → auto-load the first module
        var opts = PresetOptions;
        // Assigning SelectedPreset fires OnSelectedPresetChanged, which starts LoadForPresetAsync
        // after IsBusy is already false; if the current make has no presets, nothing loads until
        // an identity lookup.
        if (opts.Length > 0) SelectedPreset = opts[0];
    }

    /// <summary>The presets for the active platform's make.</summary>
    public ActuatorEcuPreset[] PresetOptions => Array.FindAll(Presets, p => p.Make == AppPlatform.Current);

    /// <summary>
    /// Identity arguments are passed empty, so the lookup goes by platform and ECU name only.
    /// </summary>
    private async Task LoadForPresetAsync(ActuatorEcuPreset preset)
    {
        var gen = ++_loadGen;
        IsBusy = ++_busyCount > 0;
        Post($"Loading tests for {preset.Label}  ({preset.Platform} / {preset.Ecu})…");
        try
        {
            var resolved = "";
            var list = new List<ActuatorTest>();
            // The lambda writes the captured list and resolved locals; both are read only after
            // the await completes.
            await Task.Run(() => list = _cat.ForEcu("", "", preset.Platform, preset.Ecu, ref resolved));
            if (gen != _loadGen) return;
            _all = list;
            // When the catalog reports no resolved name, the preset's own "platform / ecu" pair is
            // shown instead.
            ResolvedEcuText = resolved.Length > 0 ? resolved : preset.Platform + " / " + preset.Ecu;
            Post(_all.Count > 0
                ? $"{_all.Count} test(s)/adaptation(s) loaded for {ResolvedEcuText}."
                : "No tests found for this module — the fleet catalog files may not be present under " + AppData.DataDir + ".");
        }
        catch (Exception ex) { if (gen != _loadGen) return; _all = new List<ActuatorTest>(); Post("Load failed: " + ex.Message); }
        finally { IsBusy = --_busyCount > 0; if (gen == _loadGen) Populate(); }
    }

    /// <summary>
    /// Re-evaluated through OnIsBusyChanged.
    /// </summary>
    private bool CanLoadByIdentity => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoadByIdentity))]
    private async Task LoadByIdentityAsync()
    {
        var id = IdentityText.Trim();
        if (id.Length == 0) { Post("Type a $F19E identifier or $F187 part number first."); return; }

        // Manual identity overrides the preset — clear it so "Reload" re-runs the identity lookup rather than the preset.
        SelectedPreset = null;
        // Clearing SelectedPreset just before this does not start a load, because
        // OnSelectedPresetChanged ignores null.
        var gen = ++_loadGen;
        IsBusy = ++_busyCount > 0;
        Post("Looking up actuator tests for identity '" + id + "' (tried as $F19E, then as a part number)…");
        try
        {
            var resolved = "";
            var list = new List<ActuatorTest>();
            // The same trimmed text is passed both as the identifier and as the part-number
            // argument.
            await Task.Run(() => list = _cat.ForEcu(id, id, ref resolved));
            if (gen != _loadGen) return;
            _all = list;
            ResolvedEcuText = resolved.Length > 0 ? resolved : "(no catalog match for this identity)";
            Post(_all.Count > 0
                ? $"{_all.Count} test(s)/adaptation(s) loaded for {ResolvedEcuText}."
                : "No catalog match for '" + id + "' — try one of the presets instead, or double-check the identifier.");
        }
        catch (Exception ex) { if (gen != _loadGen) return; _all = new List<ActuatorTest>(); Post("Lookup failed: " + ex.Message); }
        finally { IsBusy = --_busyCount > 0; if (gen == _loadGen) Populate(); }
    }

    /// <summary>
    /// Reload needs something to reload: a preset, or non-blank identity text. With a preset
    /// selected, the identity text is ignored.
    /// </summary>
    private bool CanReload => !IsBusy && (SelectedPreset is not null || IdentityText.Trim().Length > 0);

    [RelayCommand(CanExecute = nameof(CanReload))]
    private async Task ReloadAsync()
    {
        // With no preset, LoadByIdentityAsync re-reads IdentityText and just posts a hint if it
        // has become blank.
        if (SelectedPreset is not null) await LoadForPresetAsync(SelectedPreset);
        else await LoadByIdentityAsync();
    }

    /// <summary>Name fragments that mark a row as an adaptation / basic setting.</summary>
    private static readonly string[] AdaptWords =
    {
        "adapt", "anpass", "reset", "grundeinstell", "basic setting", "basicsett", "kalibrier", "calibrat",
        "teach", "anlern", "einlern", "lernen", "normier", "normed run",
        "zuruecksetz", "zurücksetz", "set zero", "zero point", "learn", "abgleich", "codier", "coding", "counter",
    };

    /// <summary>
    /// A row counts as an adaptation when its lowercased name, with underscores turned into spaces,
    /// contains any AdaptWords fragment; for example "Learn_Values" becomes "learn values" and
    /// matches "learn". Rows with service byte 0x2F are checked first and are never adaptations,
    /// whatever their name.
    /// </summary>
    private static bool IsAdaptation(ActuatorTest? t)
    {
        if (t is null) return false;
        if (t.SidByte == 0x2F) return false;  // I/O control ($2F) rows are always actuator tests
        var name = (t.Name ?? "").ToLowerInvariant().Replace("_", " ");
        foreach (var w in AdaptWords)
            if (name.Contains(w, StringComparison.Ordinal))
                return true;
        return false;
    }

    private void Populate()
    {
        // Clear the current selection first: rows are being swapped out underneath it, and a selection
        // pointing at a row that's no longer visible (or no longer exists) would leave RunTest acting
        // on a stale row until the user happens to pick another one.
        SelectedRow = null;

        // Splitting with null separators splits on whitespace, and every term must occur in the
        // row's name, kind label or meta text; a search for "fan test" keeps only rows containing
        // both "fan" and "test".
        var terms = SearchText.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        // byKind finds a group by its kind label, while order keeps groups in the order the sorted
        // rows first reach each label.
        var byKind = new Dictionary<string, ActuatorGroup>(StringComparer.Ordinal);
        var order = new List<ActuatorGroup>();
        int shown = 0, tests = 0, adapts = 0, recovered = 0;

        // The case-insensitive Kind-then-Name sort fixes both the group order and the row order
        // inside each group.
        foreach (var t in _all.OrderBy(x => x.Kind, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // tests and adapts count every loaded row before the category and search filters, so
            // the summary reports module totals next to the visible count.
            bool adapt = IsAdaptation(t);
            if (adapt) adapts++; else tests++;

            if (SelectedCategory == CatTests && adapt) continue;
            if (SelectedCategory == CatAdapt && !adapt) continue;

            var row = new ActuatorRow(t, adapt);
            if (terms.Length > 0)
            {
                var hay = (row.Name + " " + row.KindLabel + " " + row.MetaText).ToLowerInvariant();
                bool ok = true;
                foreach (var term in terms) if (!hay.Contains(term, StringComparison.Ordinal)) { ok = false; break; }
                if (!ok) continue;
            }

            // Unlike the totals, recovered counts only rows that survived the filters.
            if (row.IsRecovered) recovered++;
            if (!byKind.TryGetValue(row.KindLabel, out var g))
            {
                g = new ActuatorGroup { Key = row.KindLabel };
                // Each new group is watched so that picking a row in it updates SelectedRow.
                g.PropertyChanged += OnGroupPropertyChanged;
                byKind[row.KindLabel] = g;
                order.Add(g);
            }
            g.Items.Add(row);
            shown++;
        }

        // Headers are set after all rows are added; a kind with 3 visible rows reads "Kind  (3)".
        foreach (var g in order) g.Header = $"{g.Key}  ({g.Items.Count})";
        // Groups is get-only, so it is cleared and refilled in place.
        Groups.Clear();
        foreach (var g in order) Groups.Add(g);

        HasResults = shown > 0;
        // With nothing loaded, the summary shows a hint instead of zero counts.
        ResultsSummaryText = _all.Count == 0
            ? "No module loaded yet — pick a preset or look up an identity above."
            : $"{shown} shown  ·  {tests} test(s), {adapts} adaptation(s)"
              + (recovered > 0 ? $"  ·  {recovered} recovered/unverified (not in the factory ODX)" : "")
              + (terms.Length > 0 ? "  ·  filtered" : "");
    }

    /// <summary>
    /// Keeps a single selection across all groups and mirrors it into SelectedRow.
    /// </summary>
    private void OnGroupPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ActuatorGroup.SelectedItem)) return;
        var src = (ActuatorGroup)sender!;
        if (src.SelectedItem is null) return;   // this fires when a group is *deselected* — only the newly chosen one matters

        // Clear every other group's selection so the ItemsControl shows a single overall selection
        foreach (var g in Groups)
            if (!ReferenceEquals(g, src))
                g.SelectedItem = null;

        // Clearing the other groups re-enters this handler with a null SelectedItem, which the
        // early return ignores.
        SelectedRow = src.SelectedItem;
    }

    /// <summary>
    /// A non-null value starts a preset load through OnSelectedPresetChanged.
    /// </summary>
    [ObservableProperty] private ActuatorEcuPreset? _selectedPreset;
    /// <summary>
    /// The constructor sets CatTests before anything reads this.
    /// </summary>
    [ObservableProperty] private string _selectedCategory = null!;
    [ObservableProperty] private string _identityText = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _catalogStatusText = "Loading actuator catalog…";
    [ObservableProperty] private string _resolvedEcuText = "(none loaded)";
    [ObservableProperty] private string _resultsSummaryText = "";
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private ActuatorRow? _selectedRow;
    /// <summary>
    /// Tracks whether SelectedRow is non-null and is updated in OnSelectedRowChanged.
    /// </summary>
    [ObservableProperty] private bool _hasSelectedRow;
    [ObservableProperty] private string _selectedRowDetail = "";

    partial void OnSelectedPresetChanged(ActuatorEcuPreset? value)
    {
        if (value is null) return;
        // Nothing here checks IsBusy; LoadForPresetAsync catches its own load exceptions.
        _ = LoadForPresetAsync(value);
    }

    partial void OnSelectedCategoryChanged(string value) => Populate();
    partial void OnIdentityTextChanged(string value) => ReloadCommand.NotifyCanExecuteChanged();
    partial void OnSearchTextChanged(string value) => Populate();
    /// <summary>
    /// IsBusy feeds all three CanExecute predicates, so each command is re-queried whenever it
    /// flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value) { LoadByIdentityCommand.NotifyCanExecuteChanged(); ReloadCommand.NotifyCanExecuteChanged(); RunTestCommand.NotifyCanExecuteChanged(); }

    public string[] CategoryOptions { get; } = { CatTests, CatAdapt, CatAll };
    public ObservableCollection<LogEntry> Log => AppLogService.Instance.Log;
    public ObservableCollection<ActuatorGroup> Groups { get; } = new();

    partial void OnSelectedRowChanged(ActuatorRow? value)
    {
        HasSelectedRow = value is not null;
        RunTestCommand.NotifyCanExecuteChanged();
        if (value is null) { SelectedRowDetail = ""; return; }
        // BuildDetail does catalog param lookups — run it off-thread, and only apply the result
        // if the selection hasn't moved on by the time it's ready.
        SelectedRowDetail = "Loading parameter detail…";
        var captured = value;
        _ = Task.Run(() =>
        {
            string detail;
            try { detail = BuildDetail(captured); }
            catch (Exception ex) { detail = "Detail lookup failed: " + ex.Message; }
            // SelectedRowDetail is bound to the view, so the result is applied on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(SelectedRow, captured)) SelectedRowDetail = detail;
            });
        });
    }

    /// <summary>
    /// Builds multi-line text from the row plus the catalog's input (false) and result (true)
    /// parameter lists.
    /// </summary>
    private string BuildDetail(ActuatorRow row)
    {
        var t = row.Test;
        var inputs = _cat.ParamsFor(t, false);
        var results = _cat.ParamsFor(t, true);

        var sb = new StringBuilder();
        sb.Append(row.Name);
        if (row.IsRecovered) sb.Append("   ⚠ RECOVERED (unverified)");
        sb.Append('\n');

        sb.Append("Kind: ").Append(row.KindLabel).Append("   Service: ").Append(t.Sid);
        // Negative ControlType and Identifier mean absent; Identifier 4660 prints as "0x1234
        // (4660)".
        if (t.ControlType >= 0) sb.Append("  ctrl ").Append(t.ControlType);
        sb.Append("   Identifier: ").Append(t.Identifier >= 0 ? $"0x{t.Identifier:X4} ({t.Identifier})" : "(none)");
        sb.Append('\n');

        // An empty session name is shown as Extended.
        sb.Append("Session: ").Append(string.IsNullOrEmpty(t.Session) ? "Extended" : t.Session);
        if (t.Security) sb.Append("   ·  needs Security ($27)");
        sb.Append('\n');

        // Provenance — where this definition comes from.
        if (t.IsRecovered)
            sb.Append("Provenance: RECOVERED — reverse-recovered from ECU firmware, NOT in the factory ODX. Unverified; running is disabled below.");
        else
            sb.Append("Provenance: ").Append(string.IsNullOrEmpty(t.Source) ? "(unspecified)" : t.Source);

        // Mirrors RunTest's order: a session-control request (0x10 plus SessionByte), then the
        // test's own request.
        sb.Append("\n\nWire preview:  10 ").Append(t.SessionByte.ToString("X2")).Append("   then   ").Append(t.RequestPreview());

        // The catalog's own parameter guidance, listed as-is.
        if (inputs.Count > 0)
        {
            sb.Append("\n\nInput parameter(s):");
            foreach (var p in inputs) sb.Append("\n  • ").Append(DescribeParam(p));
        }
        if (results.Count > 0)
        {
            sb.Append("\n\nResult parameter(s):");
            foreach (var p in results) sb.Append("\n  • ").Append(DescribeParam(p));
        }

        sb.Append("\n\nTypical preconditions: ignition on, engine in the state the procedure needs, vehicle stationary, battery healthy — verify before running (not enforced here).");
        return sb.ToString();
    }

    /// <summary>
    /// An enum shows its option count instead of a range, and a missing bound prints as "?"; a
    /// parameter with Min 1.5, no Max and unit "V" gives "name [1.5 .. ?] V".
    /// </summary>
    private static string DescribeParam(ActuatorParam p)
    {
        var name = string.IsNullOrEmpty(p.Name) ? "(unnamed)" : p.Name;
        string range = p.Enum is not null
            ? $" [{p.Enum.Count} option(s)]"
            : ((p.Min is null && p.Max is null) ? "" : $" [{(p.Min is { } mn ? mn.ToString("0.###") : "?")} .. {(p.Max is { } mx ? mx.ToString("0.###") : "?")}]");
        var unit = p.Unit.Length > 0 ? " " + p.Unit : "";
        return name + range + unit;
    }

    /// <summary>
    /// Recovered rows can never run; otherwise the screen must be idle and the connection must
    /// report UDS support.
    /// </summary>
    private bool CanRun => SelectedRow is { IsRecovered: false } && !IsBusy && ConnectionService.Instance.SupportsUds;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunTest()
    {
        // Read once up front: the action runs on a background thread and keeps using this test
        // even if the selection changes.
        var t = SelectedRow!.Test;
        await RunWithAutoConnect(client =>
        {
            // Refuse — before ANY wire traffic — to aim a test at the wrong module.
            var mismatch = CheckModuleMatches(client, t);
            if (mismatch is not null)
            {
                Post("!! ABORT — " + mismatch + " Nothing was sent to the module.");
                return;
            }
            Post($"[Run] {t.Name}  --  10 {t.SessionByte:X2}  then  {t.RequestPreview()}");
            // UDS session control with the row's session byte. A first byte of 0x7F is a negative
            // response whose third byte is the NRC; a reply shorter than three bytes is reported
            // with NRC 0.
            var sr = client.Transact(new byte[] { 0x10, t.SessionByte }, 700);
            if (sr is null || sr.Length == 0 || sr[0] == 0x7F)
            { Post("  -> session entry failed: " + (sr is null ? "no response" : LogPatchClient.NrcText(sr.Length >= 3 ? sr[2] : (byte)0))); return; }

            var req = t.BuildRequest();
            // The test request gets a longer timeout value than session entry.
            var resp = client.Transact(req, 2000);
            if (resp is null || resp.Length == 0) { Post("  -> no response"); return; }
            if (resp[0] == 0x7F)
            { Post("  -> REJECTED: NRC " + LogPatchClient.NrcText(resp.Length >= 3 ? resp[2] : (byte)0)); return; }

            // A positive UDS reply echoes the service ID plus 0x40, so 0x2F comes back as 0x6F and
            // 0x31 as 0x71.
            var posBase = (byte)(t.SidByte + 0x40);
            if (resp[0] != posBase)
            { Post("  -> unexpected reply: " + Hex(resp)); return; }

            // Skips the response SID byte and the echoed record header; with RecordHeaderLen 2 and
            // a 6-byte reply, bytes 3 to 5 are the payload, and a reply no longer than the header
            // yields none.
            var payloadOff = 1 + t.RecordHeaderLen;
            var payload = resp.Length > payloadOff ? resp[payloadOff..] : Array.Empty<byte>();
            Post($"  -> ACCEPTED ({resp[0]:X2})   result bytes: {(payload.Length > 0 ? Hex(payload) : "(none)")}");
            // No invented decoding — just show the catalog's own result-field names/ranges if it has any.
            var ret = _cat.ParamsFor(t, true);
            if (ret.Count > 0) Post("     result fields (catalog reference, not auto-decoded): " + string.Join("; ", ret.Select(DescribeParam)));
        });
    }

    /// <summary>
    /// Space-separated uppercase hex pairs; {0x6F, 0x01} gives "6F 01".
    /// </summary>
    private static string Hex(byte[] b) => string.Join(' ', Array.ConvertAll(b, x => x.ToString("X2")));

    /// <summary>Confirms the connected module is the one this catalog row was built for, before any request frame
    /// is sent. Returns null on a confirmed match — or a best-effort pass when the device couldn't be tied to the
    /// catalog index but the test is read-only — otherwise a human-readable reason to abort.</summary>
    private string? CheckModuleMatches(LogPatchClient client, ActuatorTest t)
    {
        // Rows without both platform and ECU name fall back to ResolvedEcuText, so identity-loaded
        // rows are compared against the name the lookup resolved.
        var wantId = (t.Platform + " / " + t.Ecu).Trim();
        if (t.Platform.Length == 0 || t.Ecu.Length == 0) wantId = (ResolvedEcuText ?? "").Trim();
        var hw = ""; var sw = ""; var idText = "";
        var connectedId = "";
        // A failed identity read leaves hw, sw and idText empty; with no resolved catalog name,
        // the safety gate below decides.
        try { (hw, sw, idText) = EcuIdentity.ReadAll(client); } catch { /* decided below by the safety gate */ }
        // ReadAll gives (F197, F19E, F187): the connected unit's F19E and part number are resolved
        // through the catalog index, and the name written to connectedId is what gets compared with wantId.
        try { _cat.ForEcu(sw, idText, ref connectedId); } catch { connectedId = ""; }
        connectedId = (connectedId ?? "").Trim();
        // Prefers the identity text with its SW number, and falls back to the HW number when the
        // unit gave no identity text.
        var probeNote = (idText.Length > 0 ? idText + (sw.Length > 0 ? " (SW " + sw + ")" : "") : "HW " + hw);

        if (connectedId.Length > 0)
        {
            // The comparison ignores case; any other resolved name is a definite mismatch and
            // always aborts, read-only or not.
            if (string.Equals(connectedId, wantId, StringComparison.OrdinalIgnoreCase)) return null;   // confirmed match
            return "the connected module (" + probeNote + ") is " + connectedId + ", but this test is for " + wantId
                 + ". Connect to the right module (Tx/Rx in the connection bar) or use \"look up identity\" to load the list for the connected module.";
        }
        // Couldn't tie the device to a catalog entry. Allow a read-only test through on a best-effort basis;
        // a coding / firing / adaptation test gets the hard stop.
        bool safety = t.IsCoding || t.IsFiring || IsAdaptation(t);
        // Only tests that are neither coding, firing nor adaptation reach this best-effort pass,
        // and they get a warning in the log.
        if (!safety)
        {
            Post("  (warning: could not confirm the connected module is " + wantId + " -- read-only test, continuing)");
            return null;
        }
        return "could not confirm the connected module (" + probeNote + ") is " + wantId
             + " (it did not identify itself, or is not in the catalog index), and this test writes/fires. Check Tx/Rx in the connection bar.";
    }

    /// <summary>
    /// Runs the action on a background thread with the shared client, connecting with the last
    /// settings first when needed. A connection opened here is closed again in finally, while one
    /// that already existed stays open. IsBusy covers the whole span.
    /// </summary>
    private async Task RunWithAutoConnect(Action<LogPatchClient> action)
    {
        IsBusy = ++_busyCount > 0;
        bool openedHere = false;
        try
        {
            if (!ConnectionService.Instance.IsConnected)
            {
                if (!ConnectionService.Instance.CanConnectWithLastSettings)
                { Post("No connection configured -- set a device (or BMW ENET host) in the connection bar at the top of the window."); return; }
                Post("Connecting…");
                try { await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings()); openedHere = true; }
                catch (Exception ex) { Post("Connect failed: " + ex.Message); return; }
            }
            var client = ConnectionService.Instance.Client;
            // Covers a connection that reports success but exposes no client.
            if (client is null) { Post("Not connected."); return; }
            try { await Task.Run(() => action(client)); }
            catch (Exception ex) { Post("Action failed: " + ex.Message); }
        }
        finally
        {
            if (openedHere)
                try { ConnectionService.Instance.Disconnect(); Post("Disconnected."); } catch (Exception ex) { Post("Disconnect error: " + ex.Message); }
            // Cleared last, after any disconnect, so no command is enabled while the connection is
            // still being closed.
            IsBusy = --_busyCount > 0;
        }
    }
}
