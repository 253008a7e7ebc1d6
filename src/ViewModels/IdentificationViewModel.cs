/*
 * Runs one identification pass per button press and shows it as typed rows plus a log of raw
 * requests and replies. Identify runs on the UI thread: it checks or opens the shared link, then
 * hands the blocking work to IdentifyOn on a worker thread. IdentifyOn aims the channel, pings
 * with 3E, reads identity through ReadUdsIdentity or ReadKwpIdentity, resolves the answers against
 * both catalogs and AddHardwareRows, then restores the aim. Every request passes through Ask,
 * which logs both directions, and every row passes through AddRow, which marshals to the UI thread
 * through UiSet. The link is closed again only when this pass opened it.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// One line of the results list.  Kind drives the colour in the XAML.
/// </summary>
public sealed class IdentRow(string kind, string did, string label, string value)
{
    /// <summary>
    /// Kind is one of "head", "item", "good", "bad" or "note"; any other value makes every flag
    /// below false. Did holds the DID or request bytes as hex text, or is empty.
    /// </summary>
    public string Kind  { get; } = kind;
    public string Did   { get; } = did;
    public string Label { get; } = label;
    public string Value { get; } = value;

    public bool IsHead     => Kind == "head";
    /// <summary>
    /// Good and bad rows count as items too, so they get the item layout and a colour flag on top
    /// of it; head and note rows do not.
    /// </summary>
    public bool IsItem     => Kind is "item" or "good" or "bad";
    public bool IsNote     => Kind == "note";
    public bool IsGood     => Kind == "good";
    public bool IsBad      => Kind == "bad";
}

/// <summary>
/// The "Identification" tab.  It aims the link at the chosen module, reads
/// the module's identity and resolves it against the local catalogs.
///
/// <para><c>_client.Transact(byte[] request, int timeoutMs)</c> returns
/// <c>null</c> on no reply and can throw on a serial fault.  The tab aims
/// through <c>ConnectionService.Instance.EffectiveAim</c> +
/// <c>client.ReaimCanKind</c>, and the connection panel stays the one place a
/// link is configured (<c>CanConnectWithLastSettings</c> /
/// <c>ConnectWithLastSettings</c>).</para>
/// </summary>
public sealed partial class IdentificationViewModel : ViewModelBase
{
    /// <summary>
    /// Filled by RefreshModules with the catalog rows for the current brand string, after a Clear,
    /// so a refresh never duplicates entries.
    /// </summary>
    public ObservableCollection<CanEcu> Modules { get; } = [];
    /// <summary>
    /// Changed only through AddRow and UiClear, both of which go through UiSet.
    /// </summary>
    public ObservableCollection<IdentRow> Rows { get; } = [];
    /// <summary>
    /// Holds one "tx … rx …" line per Ask, in send order; ToText appends them after the rows.
    /// </summary>
    public ObservableCollection<string> Raw { get; } = [];

    /// <summary>Whether the result list has anything to show.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// Read once at construction; RefreshModules filters the catalog by the same AppPlatform
    /// string.
    /// </summary>
    public string BrandText { get; } = AppPlatform.BrandString;

    /// <summary>
    /// A new selection re-evaluates CanIdentify, so Identify is disabled while nothing is selected,
    /// e.g. when the module list is empty.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IdentifyCommand))]
    private CanEcu? _selectedModule;

    /// <summary>Status for the button row -- short, no raw I/O, any thread.</summary>
    [ObservableProperty] private string _statusText = "Pick a module, then press Identify.";
    /// <summary>A one-line decoded summary for the head of the results card.</summary>
    [ObservableProperty] private string _headline = "";
    /// <summary>
    /// True for the whole Identify call, including connect and disconnect, and also re-evaluates
    /// CanIdentify.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(IdentifyCommand))]
    private bool _isBusy;
    /// <summary>
    /// Set to true only once a pass reaches the headline step; UiClear resets it.
    /// </summary>
    [ObservableProperty] private bool _hasResult;

    private readonly CanEcuCatalog _catalog = new();
    /// <summary>
    /// Loaded on first use inside IdentifyOn, on the worker thread, only after the ping succeeds.
    /// </summary>
    private readonly MeasCatalog _meas = new();

    /// <summary>Whether logging data is currently being captured.  An Identify
    /// during a live recording would re-aim the shared channel away from the
    /// recorded module, so the tab declines while this reports true.</summary>
    public Func<bool>? RecordingActive { get; set; }

    public IdentificationViewModel()
    {
        // Set here, before the first _meas.EnsureLoaded, which happens only later in IdentifyOn.
        _meas.AllowPorscheSections = AppPlatform.IsPorsche;
        // HasRows is computed, so its change is raised by hand on every Rows change, Clear
        // included.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasRows));
        // The task is discarded, but LoadModulesAsync catches its own load failure and reports it
        // in StatusText.
        _ = LoadModulesAsync();
    }

    /// <summary>Loads the CAN-ID catalog off the UI thread, then fills the
    /// module list.</summary>
    private async Task LoadModulesAsync()
    {
        // A failing load leaves the list empty and returns before RefreshModules runs.
        try { await Task.Run(_catalog.EnsureLoaded); }
        catch (Exception ex) { StatusText = $"Module list failed: {ex.Message}"; return; }

        RefreshModules();
    }

    /// <summary>
    /// Also exposed as RefreshModulesCommand. If ForBrand throws part way, the rows added so far
    /// stay and the selection step still runs.
    /// </summary>
    [RelayCommand]
    private void RefreshModules()
    {
        Modules.Clear();
        try
        {
            foreach (var m in _catalog.ForBrand(AppPlatform.BrandString))
                Modules.Add(m);
        }
        catch (Exception ex) { StatusText = $"Module list failed: {ex.Message}"; }

        // Preference order: an engine row whose Brand is not "OBD", then any engine row, then the
        // first row, then null. Example: with an OBD engine row and the brand's own DME row, the
        // DME row is picked.
        SelectedModule = Modules.FirstOrDefault(m => IsEngineName(m) && !m.Brand.Equals("OBD", StringComparison.OrdinalIgnoreCase))
                         ?? Modules.FirstOrDefault(IsEngineName) ?? Modules.FirstOrDefault();
    }

    /// <summary>Whether a catalog row names an engine module.  The caller
    /// prefers the brand's own engine row over the OBD-II one.</summary>
    internal static bool IsEngineName(CanEcu m) =>
        m.Name.Contains("Engine", StringComparison.OrdinalIgnoreCase) ||
        m.Name.Contains("DME", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SelectedModule! in Identify relies on this guard.
    /// </summary>
    private bool CanIdentify => SelectedModule is not null && !IsBusy;

    /// <summary>
    /// Runs on the UI thread between awaits; connecting and all device traffic run inside Task.Run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanIdentify))]
    private async Task Identify()
    {
        var module = SelectedModule!;
        IsBusy = true;
        // Records whether this call opened the link, so the finally block closes only a connection
        // it created and leaves an existing one open.
        var openedHere = false;
        try
        {
            var svc = ConnectionService.Instance;

            if (!svc.IsConnected)
            {
                // Without saved settings there is nothing to reconnect with, so the user is sent
                // to the connection bar.
                if (!svc.CanConnectWithLastSettings)
                {
                    StatusText = "No connection configured -- set a device (or BMW ENET host) in the connection bar at the top.";
                    Post(StatusText);
                    return;
                }
                StatusText = "Connecting…";
                try
                {
                    // Connecting can block on the device, so it runs off the UI thread; openedHere
                    // is set only if it returns without throwing.
                    await Task.Run(() => svc.ConnectWithLastSettings());
                    openedHere = true;
                }
                catch (Exception ex)
                {
                    StatusText = $"Connect failed: {ex.Message}";
                    Post(StatusText);
                    return;
                }
            }

            var client = svc.Client;
            if (client is null) { StatusText = "Not connected."; return; }
            // A leased bus belongs to a running flash; the press is refused rather than queued.
            if (client.IsBusLeased)
            {
                StatusText = "The bus is in use by a flash -- identify after it finishes.";
                Post(StatusText);
                return;
            }

            // The previous result is cleared only once the link is known to be usable, so a
            // refused press keeps it on screen.
            UiClear();
            StatusText = $"Identifying {module.Name}…";
            Post($"[Identify] {module.Name}");

            // Anything IdentifyOn throws becomes one "bad" row; rows added before the throw stay.
            try { await Task.Run(() => IdentifyOn(client, module)); }
            catch (Exception ex)
            { AddRow("bad", "", "Identify failed", ex.Message); Post($"Identify failed: {ex.Message}"); }

            // Queued behind the rows the worker posted, so it counts them once they are in.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = Rows.Count == 0 ? "Nothing to show." : "Done.");
        }
        finally
        {
            // Runs on every exit path, the early returns included; a failing Disconnect is only
            // logged.
            if (openedHere)
            {
                try { ConnectionService.Instance.Disconnect(); Post("Disconnected."); }
                catch (Exception ex) { Post($"Disconnect error: {ex.Message}"); }
            }
            IsBusy = false;
        }
    }

    /// <summary>Aims the channel at the module, runs the identity reads, and
    /// puts the aim back afterwards, so the next read on this link still lands
    /// where it did before.</summary>
    private void IdentifyOn(LogPatchClient client, CanEcu module)
    {
        // Runs on a worker thread, so every UI change goes through AddRow or UiSet.
        var svc = ConnectionService.Instance;

        AddRow("head", "", "Link", "");
        AddRow("item", "", "Module", $"{module.Name}   ({AppPlatform.BrandString})");

        // K-line, KW1281 and BMW-FAST sessions are not identified here.
        if (client.IsObd2Kline || client.IsKw1281 || (svc.ActiveKwpPreset?.BmwFast ?? false))
        {
            // KW1281 is tested first, so a session that matches more than one flag is named
            // KW1281.
            var link = client.IsKw1281 ? "KW1281"
                     : svc.ActiveKwpPreset?.BmwFast == true ? "BMW-FAST" : "OBD-II K-line";
            AddRow("bad", "", "Not supported yet",
                $"{link} sessions are not identified by this screen. Use the Connection log in Basic Logging.");
            return;
        }

        // kwp decides everything below: no re-aim, the lenient ping, and 1A reads instead of 22.
        var kwp = client.Kwp;
        // The first matching flag wins, in this order; a link matching none of them is reported as
        // UDS over ISO-TP.
        var wire = client.IsBmwEnet ? "BMW ENET (HSFZ)"
                 : client.DoIpActive ? "DoIP (UDS on IP)"
                 : client.IsBmwDCan ? "BMW D-CAN"
                 : client.IsTp20 ? "KWP2000 over VAG TP2.0" : kwp ? "KWP2000" : "UDS over CAN ISO-TP";
        AddRow("item", "", "Protocol", wire);

        // CAN aim: move the link's aim to the module's own IDs for the
        // identity reads, back to whatever it was afterwards.  DoIP aims its
        // target address instead.  KWP2000 links keep their aim.
        var shifted = false;
        // Saved aim, restored in the finally block; prevTx stays 0 when the link has no per-module
        // CAN aim.
        uint prevTx = 0, prevRx = 0; var prevIs29 = false;
        ushort prevDoIp = 0; var doIpShifted = false;
        if (!kwp)
        {
            if (client.DoIpActive)
            {
                prevDoIp = client.DoIpTarget;
                // A DoIpAddr of 0 means the catalog row has no address, and the target is not
                // changed.
                var target = module.DoIpAddr;
                // A transmission row with no DoIP address falls back to the
                // known-good TCU address.
                var fallback = false;
                // Only for AppPlatform.IsVag rows whose name contains "Transmission"; fallback
                // marks the row text so the address is not mistaken for a catalog value.
                if (target == 0 && AppPlatform.IsVag && module.Name.Contains("Transmission", StringComparison.OrdinalIgnoreCase))
                { target = 0x4077; fallback = true; }
                // Re-aims only when the target really changes, so identifying the module already
                // aimed at still works during a recording.
                if (target != 0 && target != prevDoIp)
                {
                    if (RecordingActive?.Invoke() == true)
                    {
                        AddRow("bad", "", "Recording in progress",
                            "Stop logging first -- identifying another module re-aims the channel away from the recording.");
                        return;
                    }
                    // doIpShifted is set right after the switch, so the finally block puts
                    // prevDoIp back.
                    client.SetDoIpTarget(target);
                    doIpShifted = true;
                }
                AddRow("item", "", "DoIP target", target == 0 ? "(no DoIP address known for this module)"
                                                              : $"0x{target:X4}{(fallback ? "   (AL552 TCU -- known-good fallback, not from the catalog)" : "")}");
            }
            else
            {
                // Captured before EffectiveAim so the restore brings back the exact IDs and the
                // 11/29-bit width.
                prevTx = client.CurrentTxId; prevRx = client.CurrentRxId; prevIs29 = client.CanIs29;
                // A request ID above 0x7FF does not fit an 11-bit CAN identifier, so such rows ask
                // for a 29-bit aim.
                var (txId, rxId, wide) = svc.EffectiveAim(module.Req, module.Resp, module.Req > 0x7FF);
                // Re-aims only when the link has an aim of its own and the IDs or width differ;
                // e.g. prev 0x7E0/0x7E8 and a module at 0x7E1/0x7E9 gives a re-aim.
                if (prevTx != 0 && (txId != prevTx || rxId != prevRx || wide != prevIs29))
                {
                    if (RecordingActive?.Invoke() == true)
                    {
                        AddRow("bad", "", "Recording in progress",
                            "Stop logging first -- identifying another module re-aims the channel away from the recording.");
                        return;
                    }
                    // shifted takes ReaimCanKind's result, so a re-aim that returned false is not
                    // undone.
                    shifted = client.ReaimCanKind(txId, rxId, wide);
                }
                // Shows the IDs EffectiveAim returned, whether or not a re-aim happened: 8 hex
                // digits for 29-bit, 3 for 11-bit.
                AddRow("item", "", "Request / response",
                       prevTx == 0 ? "(no per-module aim on this link)"
                                   : wide ? $"0x{txId:X8} → 0x{rxId:X8}   (29-bit)"
                                          : $"0x{txId:X3} → 0x{rxId:X3}");
            }
        }

        // The finally block runs on every exit from here, a failed ping and exceptions included,
        // so the aim is restored before Identify continues.
        try
        {
            // Ping returns false only when a non-KWP link is silent; the return skips all identity
            // and resolution rows.
            if (!Ping(client, kwp)) return;

            // All start empty rather than null; the KWP path fills only name and vin, so odx, part
            // and sw reach the catalogs as empty strings.
            string? name = "", odx = "", part = "", sw = "", vin = "";
            if (kwp)
                ReadKwpIdentity(client, ref name, ref vin);
            else
                ReadUdsIdentity(client, ref name, ref odx, ref part, ref sw, ref vin);

            // Decode + identify the part number against our own data.
            AddRow("head", "", "Resolved", "");

            var guessed = "";
            // A throw here drops only the module-type row.
            try { guessed = CanEcuCatalog.GuessModuleName(part); } catch { /* best-effort */ }
            if (!string.IsNullOrWhiteSpace(guessed))
                AddRow("item", "", "Module type (from part no.)", guessed);

            try
            {
                // One try covers the load, the platform lookup and the SGBD read, so a failure in
                // any of them becomes a single "could not resolve" note.
                _meas.EnsureLoaded();
                var platform = _meas.VariantPlatform(odx, name, part);
                string? label = null;
                try { label = _meas.VariantDescription(odx, part); } catch { /* best-effort */ }

                // A matched platform gives a good row, with the description after a dash when one
                // was found; no match gives a note, not an error.
                AddRow(string.IsNullOrEmpty(platform) ? "note" : "good", "", "Platform",
                    string.IsNullOrEmpty(platform) ? "not recognised from this identity"
                        : string.IsNullOrEmpty(label) ? platform : $"{platform}  —  {label}");

                // BMW only: the SGBD variant.
                if (AppPlatform.IsBmw)
                {
                    // Sends its own requests over the same aimed link; a null result becomes a
                    // note row.
                    var bmwSgbd = EcuIdentity.ReadBmwSgbdSection(client, _meas);
                    AddRow(bmwSgbd is null ? "note" : "good", "", "BMW SGBD variant",
                           bmwSgbd ?? "no catalog variant for this SGBD-index");
                }
            }
            catch (Exception ex)
            { AddRow("note", "", "Platform", $"could not resolve: {ex.Message}"); }

            // ---- Hardware & software (VAG index, not for BMW) ----
            //
            // A failed lookup must never lose the part and software rows above.
            if (!AppPlatform.IsBmw)
            {
                try
                {
                    // Its own try keeps a failed lookup from removing rows already added.
                    AddHardwareRows(part, name, sw);
                }
                catch (Exception ex)
                { AddRow("note", "", "Hardware & software", $"could not look up: {ex.Message}"); }
            }

            // Headline: part, software, name, VIN.
            var idLine = string.Join("  ·  ", new[]
            {
                string.IsNullOrWhiteSpace(part) ? "" : $"part {part.Trim()}",
                string.IsNullOrWhiteSpace(sw) ? "" : $"SW {sw.Trim()}",
                string.IsNullOrWhiteSpace(name) ? "" : name.Trim(),
                string.IsNullOrWhiteSpace(vin) ? "" : $"VIN {vin.Trim()}",
            }.Where(s => s.Length > 0));

            // Empty fields are dropped before the join, so only a part P and SW 0010 give "part P
            // ·  SW 0010"; with every field empty the fallback text is shown.
            UiSet(() =>
            {
                Headline = idLine.Length > 0 ? idLine : "(the ECU answered no identity)";
                HasResult = true;
            });

            // Written to the log whether or not anything answered.
            Post($"[Identify] {(idLine.Length > 0 ? idLine : "no identity answered")}");
        }
        finally
        {
            if (shifted && prevTx != 0) client.ReaimCanKind(prevTx, prevRx, prevIs29);  // leave the channel where we found it
            if (doIpShifted) client.SetDoIpTarget(prevDoIp);         // leave it back where it was
        }
    }

    // ------------------------------------------------------------------
    // Hardware & software (VAG only)
    // ------------------------------------------------------------------

    /// <summary>Resolves the module's part number through the VAG hardware
    /// index and adds one "Hardware &amp; software" card to the results list,
    /// including whether newer software for the same part is known.</summary>
    private void AddHardwareRows(string? part, string? name, string? sw)
    {
        // Take the part number from the part field, else from the name.
        var pn = VagHwIndex.ExtractPart(part);
        // The name is tried only when the part field gives nothing; with neither, no hardware card
        // is added at all.
        if (pn.Length == 0) pn = VagHwIndex.ExtractPart(name);
        if (pn.Length == 0) return;

        // null covers both an unknown part number and an index that could not be loaded, which is
        // why the note names both.
        VagHwInfo? hw = VagHwIndex.Lookup(pn);
        AddRow("head", "", "Hardware & software", "");
        AddRow("item", "", "Part number", pn);
        if (hw is null)
        {
            AddRow("note", "", "Hardware index",
                   "no entry for this part number (or the index could not be loaded -- it is served to an activated licence).");
            return;
        }
        // Multi-valued fields arrive separated by semicolons and are shown with slashes; empty
        // fields add no row.
        if (hw.HwType.Length > 0) AddRow("item", "", "ECU hardware type", hw.HwType.Replace(";", "  /  "));
        if (hw.Program.Length > 0) AddRow("item", "", "Factory program", hw.Program.Replace(";", "  /  "));
        if (hw.Kw.Length > 0) AddRow("item", "", "Power", hw.Kw.Replace(";", " / ") + " kW");
        if (hw.ModelYear.Length > 0) AddRow("item", "", "Model years", hw.ModelYear + "   (ODX applicability, not as-built)");

        // Keeps the two sources apart: versions with a container in the collection and versions
        // known only from factory data.
        var versionLines = new List<string>();
        if (hw.FlashVersions.Length > 0)
            versionLines.Add(string.Join(", ", hw.FlashVersions) + "  (container in the collection)");
        if (hw.OdisVersions.Length > 0)
            versionLines.Add(string.Join(", ", hw.OdisVersions) + "  (factory data only, no container)");
        if (versionLines.Count > 0)
            AddRow("item", "", "Software versions known", string.Join("   ·   ", versionLines));

        // An empty result means no version number could be taken from sw; the comparison is
        // skipped, with a note only if there were known versions to compare.
        var running = VagHwIndex.ExtractVersion(sw);
        if (running.Length == 0)
        {
            if (versionLines.Count > 0)
                AddRow("note", "", "Newer software",
                       "the running version was not read as a plain 4-digit number"
                       + (string.IsNullOrWhiteSpace(sw) ? "" : $" (\"{sw.Trim()}\")") + ", so no comparison is made.");
            return;
        }

        AddRow("item", "", "Running software", running);
        // newer holds the later versions that have a container; factoryOnly holds those known only
        // from factory data.
        VagHwIndex.NewerThan(hw, running, out var newer, out var factoryOnly);

        // newer takes precedence over factoryOnly; newer[^1], its last element, is shown as the
        // newest.
        if (newer.Length > 0)
            AddRow("good", "", "Newer software",
                   $"version {string.Join(", ", newer)} of this exact part is in the collection  --  newest: {newer[^1]}");
        else if (factoryOnly.Length > 0)
            AddRow("note", "", "Newer software",
                   $"version {string.Join(", ", factoryOnly)} exists in the factory data, but no container for it is in the collection.");
        else
            AddRow("good", "", "Newer software", $"none known -- {running} is the newest version of this exact part number.");
    }

    /// <summary>3E is the earliest proof the ECU is really there: no reply
    /// means wrong address, dead battery, or nothing powered.  On TP2.0 it is
    /// skipped; on other KWP links the identity reads are tried anyway.</summary>
    private bool Ping(LogPatchClient client, bool kwp)
    {
        // For KWP the result is always true: even silence adds only a bad row, and the identity
        // reads still run.
        if (kwp)
        {
            // On TP2.0 the channel test is the keep-alive; an extra request
            // can leave the ECU busy.
            if (client.IsTp20)
            {
                AddRow("note", "3E", "ECU communication", "skipped on TP2.0 -- the channel test is the keep-alive and an extra request can leave the ECU busy");
                return true;
            }

            byte[]? r = null;
            var sw = Stopwatch.StartNew();
            // Retries for about 5 s. Each round sends 3E 01 and, on silence, a bare 3E, each with
            // 600 ms, then waits 150 ms. Any 7E or 7F reply ends the loop early.
            while (sw.ElapsedMilliseconds < 5000)
            {
                r = Ask(client, [0x3E, 0x01], 600) ?? Ask(client, [0x3E], 600);
                if (r != null && r.Length >= 1 && (r[0] == 0x7E || r[0] == 0x7F)) break;
                Thread.Sleep(150);
            }
            // 7E is the positive TesterPresent reply (3E + 0x40); a 7F reply still proves the ECU
            // is there, with the NRC in byte 2.
            if (r != null && r.Length >= 1 && r[0] == 0x7E) { AddRow("good", "3E", "ECU communication", "responding (positive 7E)"); return true; }
            // A 7F reply shorter than three bytes carries no NRC and counts as no answer.
            if (r != null && r.Length >= 3 && r[0] == 0x7F)
            { AddRow("good", "3E", "ECU communication", $"responding (NRC {LogPatchClient.NrcText(r[2])}) -- link is up"); return true; }
            AddRow("bad", "3E", "ECU communication", "no response to TesterPresent after ~5 s -- trying the identification reads anyway");
            return true;
        }

        // On UDS a single 3E 00 with 1 s is enough; silence here is the only case where Ping
        // returns false.
        var ok = Ask(client, [0x3E, 0x00], 1000);
        if (ok != null && ok.Length >= 1 && ok[0] == 0x7E)
        { AddRow("good", "3E", "ECU communication", "responding (positive 7E)"); return true; }
        if (ok != null && ok.Length >= 3 && ok[0] == 0x7F)
        { AddRow("good", "3E", "ECU communication", $"responding (NRC {LogPatchClient.NrcText(ok[2])}) -- link is up"); return true; }
        AddRow("bad", "3E", "ECU communication", "no response -- check ignition, cable and this module's address.");
        return false;
    }

    /// <summary>
    /// Order matters: the early stop in ReadUdsIdentity looks only at the first two entries, and
    /// its switch copies five of these DIDs into the identity fields.
    /// </summary>
    private static readonly (ushort Did, string Label)[] UdsDids =
    [
        (0xF187, "Part number  (VW-APPL-SW-NUMBER)"),
        (0xF189, "SW version"),
        (0xF197, "System name"),
        (0xF19E, "ODX file id"),
        (0xF1A2, "ODX version"),
        (0xF190, "VIN"),
        (0xF18C, "ECU serial"),
        (0xF191, "ECU HW number"),
        (0xF1A3, "ASAM/data version"),
    ];

    /// <summary>
    /// Appended after UdsDids only when AppPlatform.IsBmw, so the early-stop check never reaches
    /// them.
    /// </summary>
    private static readonly (ushort Did, string Label)[] BmwDids =
    [
        (0xF150, "SGBD-index"),
        (0xF101, "SVK / SW version list"),
        (0xF193, "BMW HW version"),
        (0xF194, "BMW SW version"),
    ];

    /// <summary>UDS 22 over the identification DIDs; BMW adds its own DIDs on
    /// top.  Silence to the first two reads with nothing answered is reported
    /// as a module that may not speak UDS at all.</summary>
    private void ReadUdsIdentity(LogPatchClient client, ref string? name, ref string? odx,
                                 ref string? part, ref string? sw, ref string? vin)
    {
        AddRow("head", "", "Identity  (UDS 22)", "");
        var silent = new List<string>();
        var any = 0;

        var dids = AppPlatform.IsBmw ? UdsDids.Concat(BmwDids).ToArray() : UdsDids;

        for (var d = 0; d < dids.Length; d++)
        {
            var (did, label) = dids[d];
            // The request is 22 followed by the DID, high byte first; e.g. 0xF187 gives 22 F1 87.
            var req = new byte[] { 0x22, (byte)(did >> 8), (byte)did };
            var r = Ask(client, req, 1000);

            // A positive reply is 62 (22 + 0x40), then the same DID echoed, then at least one data
            // byte; anything else counts as not answered.
            if (r != null && r.Length > 3 && r[0] == 0x62 && ((r[1] << 8) | r[2]) == did)
            {
                // The value starts after the three header bytes and goes through Shown, so numeric
                // records are shown as hex.
                var v = Shown(r, 3);
                AddRow("item", did.ToString("X4"), label, v);
                any++;
                switch (did)
                {
                    case 0xF197: name = v; break;
                    case 0xF19E: odx = v; break;
                    case 0xF187: part = v; break;
                    case 0xF189: sw = v; break;
                    case 0xF190: vin = v; break;
                }
                continue;
            }

            // Records the DID with its reason: the NRC for a negative reply, "no reply" for
            // silence, nothing for any other reply; e.g. "F18C (no reply)".
            silent.Add(did.ToString("X4") + (r != null && r.Length >= 3 && r[0] == 0x7F ? $" (NRC 0x{r[2]:X2})" : (r == null ? " (no reply)" : "")));

            // Two in a row silent at the very start and nothing answered: this
            // is likely a different protocol, not a sparse ECU.
            if (d == 1 && any == 0 && silent.Count(s => s.Contains("no reply", StringComparison.Ordinal)) == 2 && !AppPlatform.IsBmw)
            {
                AddRow("bad", "", "No UDS identity", "silent to F187 and F189 -- this ECU may speak KWP2000, or needs a different connection preset.");
                return;
            }
        }

        // Both summaries can appear together: nothing answered, plus the list of every DID that
        // went unanswered.
        if (any == 0) AddRow("bad", "", "Identity", "no identity DIDs answered (try the extended session, or this ECU restricts them)");
        if (silent.Count > 0) AddRow("note", "", "Not answered", string.Join(",  ", silent));
    }

    /// <summary>KWP2000 ReadECUIdentification (1A).  Some ECUs refuse several
    /// blocks, which is why this tries each in turn and keeps what it gets.</summary>
    private void ReadKwpIdentity(LogPatchClient client, ref string? name, ref string? vin)
    {
        AddRow("head", "", "Identity  (KWP 1A)", "");
        // TP2.0 uses a short block list and stops early; other KWP links try every block and fetch
        // the VIN separately.
        var tp20 = client.IsTp20;
        // 1A 90 = VIN.
        byte[] blocks = tp20
            ? [0x9B, 0x90]                       // part no. / SW / engine, then VIN
            : [0x9B, 0x80, 0x86, 0x91, 0x92, 0x94];
        // Counts positive 1A answers; it drives the TP2.0 early stop and the "no blocks" note.
        var answered = 0;
        foreach (var blk in blocks)
        {
            // 5A is the positive reply to 1A (1A + 0x40); Ascii skips the two header bytes.
            var r = Ask(client, [0x1A, blk], 1500);
            if (r != null && r.Length > 3 && r[0] == 0x5A)
            {
                var v = Ascii(r, 2);
                answered++;
                // The VIN block ends the loop; it comes last in the TP2.0 list.
                if (blk == 0x90) { vin = v.Trim(); AddRow("item", "1A 90", "VIN", v); break; }
                AddRow("item", $"1A {blk:X2}", blk == 0x9B ? "ECU identification (part no. / SW / engine)" : $"Identification block 0x{blk:X2}", v);
                if (string.IsNullOrWhiteSpace(name)) name = v;       // first useful answer doubles as the headline
                // Off TP2.0 the loop goes on through every block; on TP2.0 the first answer that
                // leaves name set ends it.
                if (!tp20 || string.IsNullOrWhiteSpace(name)) continue;
                break;
            }
            // Reached only when the current block had no positive answer; on TP2.0, a failure
            // after an earlier answer ends the loop.
            if (tp20 && answered > 0) break;                 // nothing further to gain on TP2.0
        }
        if (answered == 0) AddRow("note", "", "Identity", "no 1A identification blocks answered (ME7 may restrict them in this session)");
        // Off TP2.0, a missing VIN is read with 21 10 07.
        if (!tp20 && string.IsNullOrEmpty(vin))
        {
            // 61 is the positive reply to 21; the text starts after three header bytes, and fewer
            // than 11 printable characters are not taken as a VIN.
            var vr = Ask(client, [0x21, 0x10, 0x07], 1500);
            if (vr != null && vr.Length > 4 && vr[0] == 0x61)
            {
                var vs = Ascii(vr, 3).Trim();
                if (vs.Length >= 11) { vin = vs; AddRow("item", "21 10 07", "VIN", vs); }
            }
        }
    }

    /// <summary>Sends a request and echoes request + raw reply into the result
    /// list (and the Output archive).  Returns null on silence.</summary>
    private byte[]? Ask(LogPatchClient client, byte[] req, int timeoutMs)
    {
        byte[]? r = null;
        // Any exception from Transact becomes null, so callers see only a reply or null.
        try { r = client.Transact(req, timeoutMs); }
        catch { /* the serial thread faulting is "no reply" for an identification read */ }

        // E.g. "tx 22 F1 87     rx (no reply)"; the line goes both to the archive and to Raw.
        var echo = $"tx {Hex(req)}     rx {(r is null ? "(no reply)" : Hex(r))}";
        ViewModelBase.PostArchive($"[Identify] {echo}");
        UiSet(() => Raw.Add(echo));

        return r;
    }

    /// <summary>
    /// Upper-case two-digit hex separated by spaces: [0x62, 0xF1] gives "62 F1".
    /// </summary>
    private static string Hex(byte[] b) => string.Join(" ", b.Select(x => x.ToString("X2")));

    /// <summary>
    /// Keeps only printable ASCII (0x20 to 0x7E) from index from onward, so control and padding
    /// bytes vanish, then trims spaces.
    /// </summary>
    private static string Ascii(byte[] r, int from)
    {
        var sb = new StringBuilder();
        for (var i = from; i < r.Length; i++)
            if (r[i] >= 0x20 && r[i] < 0x7F) sb.Append((char)r[i]);
        return sb.ToString().Trim();
    }

    /// <summary>A data record decodes as text only when it is MOSTLY printable.
    /// A 2-byte version word that happens to be 0x31 and 0x39 ("19") would
    /// otherwise print as a stray character, so anything under three printable
    /// bytes -- or under half the bytes -- is a number, not a name.  Hex is the
    /// fallback: the text slot must never carry guesswork in characters.</summary>
    private static string Shown(byte[] r, int from)
    {
        // Example: 62 F1 89 30 31 gives the text "01", length 2, so the hex "30 31" is shown; six
        // data bytes with three printable still show as text, since 3 × 2 ≥ 6.
        var text = Ascii(r, from);
        var len  = r.Length - from;
        if (text.Length >= 3 && text.Length * 2 >= len) return text;
        return Hex(r.Skip(from).ToArray());
    }

    /// <summary>
    /// Can be called from the worker thread; the row is added through UiSet.
    /// </summary>
    private void AddRow(string kind, string did, string label, string value) =>
        UiSet(() => Rows.Add(new IdentRow(kind, did, label, value)));

    private void UiClear() => UiSet(() => { Rows.Clear(); Raw.Clear(); Headline = ""; HasResult = false; });

    /// <summary>
    /// On the UI thread the action runs at once; from any other thread it is queued on the
    /// dispatcher, so the change may not be visible yet when this returns.
    /// </summary>
    private static void UiSet(Action a)
    {
        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) a();
        else global::Avalonia.Threading.Dispatcher.UIThread.Post(a);
    }

    /// <summary>Plain text for the clipboard.</summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        foreach (var r in Rows)
        {
            // A head becomes a blank line and "== Label =="; any other row is the DID padded to 8,
            // the label padded to 38, then the value.
            if (r.IsHead) sb.AppendLine().AppendLine($"== {r.Label} ==");
            else sb.AppendLine((r.Did.Length > 0 ? r.Did.PadRight(8) : "".PadRight(8)) + r.Label.PadRight(38) + r.Value);
        }
        // The raw exchange follows the rows, one echo line per request, in send order.
        if (Raw.Count > 0)
        {
            sb.AppendLine().AppendLine("== Raw exchange ==");
            foreach (var l in Raw) sb.AppendLine(l);
        }
        return sb.ToString();
    }
}
