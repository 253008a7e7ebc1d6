/*
 * Drives a screen that switches a car's rolling-road mode on or off and reports its state. Each of
 * the three commands goes through RunWithAutoConnect, which borrows an open connection or opens
 * one, then runs the work on a background thread. That work first reads the ECU identity and maps
 * it to a platform key, then rebuilds the module table through LoadPlatform on the UI thread.
 * LoadPlatform sets the flags (IsCapturedBroadcast, IsFunctionalRoller, IsPlatformInferred) that
 * choose one of three send paths: the captured broadcast sequence, a single functional broadcast,
 * or per-module unicast writes led by the coordinator. The Modules table, _currentPlatform and
 * these flags are shared state, written by LoadPlatform and read by the commands, so a platform
 * must be resolved before any send.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using global::Avalonia.Threading;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// Dyno / chassis-roller mode (roller mode, DID 0x04FB): Check Status / Turn dyno mode ON /
/// Turn dyno mode OFF. While active, roller mode SUPPRESSES ESP / traction and LOGS DTC C10EE0.
///
/// Module rows come from <see cref="DynoCatalog"/>; the platform is detected from the ECU's own
/// identity (<see cref="EcuIdentity"/>, resolved through <see cref="MeasCatalog"/>).
/// Each action uses the open connection if there is one; otherwise it opens the saved
/// connection (<see cref="ConnectionService.ConnectWithLastSettings"/>), does its own
/// read/write, then disconnects again.
/// </summary>
public sealed partial class DynoViewModel : ViewModelBase
{
    /// <summary>The shared application log (see <see cref="AppLogService"/>).</summary>
    public ObservableCollection<Services.LogEntry> Log => AppLogService.Instance.Log;

    /// <summary>The two roller-mode options (1-axle = single rear axle rolling, 2-axle = all-wheel rolling).</summary>
    public string[] AxleOptions { get; } = ["1-axle (single)", "2-axle (all-wheel)"];

    /// <summary>
    /// Holds one of the two AxleOptions strings exactly. Code compares it with AxleOptions[1] to
    /// pick axle mode 2, and anything else gives mode 1. Changing it rebuilds the table through
    /// OnSelectedAxleOptionChanged.
    /// </summary>
    [ObservableProperty]
    private string _selectedAxleOption; // set to AxleOptions[0] in the ctor

    /// <summary>Rows for the current platform's modules.</summary>
    public ObservableCollection<DynoModuleRow> Modules { get; } = new();

    /// <summary>
    /// Stays set for the whole catalog load and for each command. Its change handler re-queries the
    /// CanExecute of all three commands, so only one action can run at a time.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Replaced once InitializeAsync finishes, with either the row count or the load error.
    /// </summary>
    [ObservableProperty]
    private string _catalogStatusText = "Loading dyno/roller catalog…";

    /// <summary>
    /// LoadPlatform replaces this with the brand and platform, or ResolveAndLoadPlatformAsync
    /// replaces it with a failure label when the identity can't be resolved.
    /// </summary>
    [ObservableProperty]
    private string _platformLabel = "Not connected — platform unknown";

    /// <summary>
    /// True only when the resolved platform passed the brand gate and has at least one catalog row.
    /// ResolveAndLoadPlatformAsync returns this value, so false stops every command before any
    /// write.
    /// </summary>
    [ObservableProperty]
    private bool _isSupported;

    /// <summary>
    /// Comes from BuildSupportSummary, or from the brand-gate and identity-failure branches, which
    /// write their own text.
    /// </summary>
    [ObservableProperty]
    private string _supportSummary = "";

    /// <summary>
    /// Each branch that sets the three summary flags sets all of them together, so at most one is
    /// true: bad when unsupported, warn when supported but inferred, ok when supported and
    /// verified.
    /// </summary>
    [ObservableProperty]
    private bool _summaryIsBad;

    /// <summary>
    /// Warning colour: rows exist, but the platform is only inferred.
    /// </summary>
    [ObservableProperty]
    private bool _summaryIsWarn;

    /// <summary>
    /// OK colour: rows exist and the platform is source-verified.
    /// </summary>
    [ObservableProperty]
    private bool _summaryIsOk;

    /// <summary>True when this platform has no source-verified rows and everything shown is a generic fallback guess.</summary>
    [ObservableProperty]
    private bool _isPlatformInferred;

    /// <summary>
    /// True when this platform's dyno/roller mode is ONE functional/broadcast message to a shared
    /// address rather than separate per-module unicast writes — drives the "FUNCTIONAL BROADCAST" banner.
    /// </summary>
    [ObservableProperty]
    private bool _isFunctionalRoller;

    /// <summary>The shared broadcast address shown in the banner (700 for Porsche and VAG, otherwise 7DF).</summary>
    [ObservableProperty]
    private string _funcAddressHex = "7DF";

    /// <summary>True when this platform has a source-verified 1-/2-axle configuration-write row (<c>Konfiguration_Rollenmodus</c>).</summary>
    [ObservableProperty]
    private bool _hasConfigAxle;

    /// <summary>Footer note describing how this platform handles the 1-/2-axle selection.</summary>
    [ObservableProperty]
    private string _axleNote = "";

    /// <summary>
    /// True when this platform's 1-/2-axle routine is known only by inference (not source-verified);
    /// it is never sent.
    /// </summary>
    [ObservableProperty]
    private bool _axleIsInferredOnly;

    /// <summary>
    /// Functional request id for the captured broadcast sequence. It is also shown as
    /// FuncAddressHex when IsCapturedBroadcast is set, formatted as three hex digits, so 0x700
    /// becomes "700".
    /// </summary>
    private const uint VagFunctionalId = 0x700;

    /// <summary>True for VAG platforms, whose roller mode runs the dedicated captured broadcast sequence.</summary>
    [ObservableProperty]
    private bool _isCapturedBroadcast;

    /// <summary>
    /// When true, VagSetAsync clears the logged fault codes after switching the mode off. It has no
    /// effect on activation or on the other two send paths.
    /// </summary>
    [ObservableProperty]
    private bool _clearDtcsAfterOff = true;

    /// <summary>
    /// Module rows per platform, axle rows and per-platform flags. InitializeAsync loads them once,
    /// off the UI thread.
    /// </summary>
    private readonly DynoCatalog _cat = new();
    /// <summary>
    /// Identity-to-platform map that ResolveAndLoadPlatformAsync uses to turn the ECU identity into
    /// a platform key.
    /// </summary>
    private readonly MeasCatalog _meas = new();
    /// <summary>
    /// Empty means no platform is loaded. LoadPlatform sets it and the identity-failure paths clear
    /// it, so axle changes do nothing until a command has resolved a platform.
    /// </summary>
    private string _currentPlatform = ""; // already-resolved platform key, for AxleOption changes

    public DynoViewModel()
    {
        // Assigned to the backing field rather than the property, so the generated change handler,
        // which would call LoadPlatform, does not run during construction.
        _selectedAxleOption = AxleOptions[0];
        // Fire-and-forget: the constructor returns at once. InitializeAsync catches load errors
        // itself and only posts them to the log.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Loads both catalogs without touching any connection. The platform stays unknown until a
    /// command reads the ECU identity.
    /// </summary>
    private async Task InitializeAsync()
    {
        IsBusy = true;
        Post("Loading dyno/roller-mode catalog (DynoCatalog: dyno_catalog.csv + dyno_axle.csv)…");
        try
        {
            // Catalog parsing runs on the thread pool so the screen stays responsive. The property
            // updates follow the await.
            await Task.Run(() =>
            {
                _cat.EnsureLoaded();
                _meas.EnsureLoaded(); // identity (F197/F19E) lookup, used by auto-detect
            });
            // _cat.Loaded picks the message: a load that reports "not loaded" without throwing
            // lands here, while a thrown error goes to the catch. N0 adds group separators and no
            // decimals, so 1234 rows show as 1,234 in an English culture.
            CatalogStatusText = _cat.Loaded
                ? $"Dyno catalog loaded: {_cat.Count:N0} module rows."
                : "Dyno catalog NOT loaded — check " + AppData.DataDir;
            Post(CatalogStatusText);
        }
        catch (Exception ex)
        {
            CatalogStatusText = "Catalog load failed: " + ex.Message;
            Post(CatalogStatusText);
        }
        finally
        {
            // Cleared in finally, so the buttons become usable even if loading threw.
            IsBusy = false;
        }
        Post("Platform will be detected from the connected ECU's own identity " +
                           "(F197/F19E/F187) the first time you click Check Status / Turn dyno mode ON or OFF.");
    }

    /// <summary>
    /// Resolve `platform`'s rows (brand gate → ForPlatform), set banner state,
    /// and populate the <see cref="Modules"/> table for the current <see cref="SelectedAxleOption"/>.
    /// Does not itself require a J2534 connection — only catalog data.
    /// </summary>
    private void LoadPlatform(string platform, string brandHint)
    {
        // Recorded before any early return, so a later axle change replays this same platform even
        // when the brand gate blocked it.
        _currentPlatform = platform;
        // Cleared up front, so a blocked brand or an exception part-way through leaves an empty
        // table rather than the previous platform's modules.
        Modules.Clear();
        Post("Looking up roller-mode support for platform '" + platform + "'…");
        try
        {
            // The brand comes from the first catalog row. The caller's hint is used only when the
            // platform has no rows, and both callers here pass an empty hint, so a row-less
            // platform skips the brand gate.
            var forPlat = _cat.ForPlatform(platform);
            string brand = forPlat.Count > 0 ? forPlat[0].Brand : brandHint;
            // Brand gate: a non-empty brand that differs from the session brand, ignoring case,
            // ends the lookup here with IsSupported false and the bad summary colour.
            if (brand.Length > 0 &&
                !brand.Equals(AppPlatform.BrandString, StringComparison.OrdinalIgnoreCase))
            {
                IsSupported = false;
                PlatformLabel = $"{brand} · {platform}  (blocked)";
                SupportSummary = $"'{platform}' is a {brand} platform, but this session is {AppPlatform.BrandString} — " +
                                 "refusing to load a different brand's roller-mode addresses.";
                SummaryIsBad = true; SummaryIsWarn = false; SummaryIsOk = false;
                Post($"Refused: '{platform}' belongs to {brand}, this session is {AppPlatform.BrandString}.");
                return;
            }

            // Shows "brand · platform", or just the platform when no brand is known.
            PlatformLabel = (brand.Length > 0 ? brand + " · " : "") + platform;
            // Supported means at least one row. Zero rows keeps activation disabled, because
            // ResolveAndLoadPlatformAsync then returns false.
            IsSupported = forPlat.Count > 0;
            IsPlatformInferred = _cat.PlatformInferred(platform);
            IsFunctionalRoller = _cat.IsFunctionalRoller(platform);
            HasConfigAxle = _cat.HasConfigAxle(platform);
            // One brand name gives address 700 and every other brand gives 7DF. The
            // captured-broadcast branch below may overwrite this.
            FuncAddressHex = brand.Equals("Porsche", StringComparison.OrdinalIgnoreCase) ? "700" : "7DF";
            // VAG's roller mode has a captured wire shape (10 83 / 2E 04FB / 14 FF FF FF)
            // the generic send path can't speak, so VAG runs a dedicated sequence in Activate/Deactivate.
            var writers = forPlat.Where(m => m.IsWriteRole).ToList();
            // The captured sequence needs both the brand match and at least one write-role row. A
            // read-only platform of that brand falls through to the other paths.
            IsCapturedBroadcast = brand.Equals("VAG", StringComparison.OrdinalIgnoreCase) && writers.Count > 0;
            // Forces the functional banner on and the address to VagFunctionalId, whatever the
            // catalog's functional flag says.
            if (IsCapturedBroadcast) { IsFunctionalRoller = true; FuncAddressHex = VagFunctionalId.ToString("X3"); }
            var axleRow = _cat.AxleFor(platform);
            // Inferred-only applies when there is no verified config write and the axle row is
            // marked inferred. A verified config row always wins.
            AxleIsInferredOnly = !HasConfigAxle && axleRow != null && axleRow.Inferred;
            // Three-way note: verified config write, inferred routine, or no separate selector. X4
            // and X3 pad the hex, so routine 0x12A on request 0x7E0 prints as 0x012A on 0x7E0.
            AxleNote = HasConfigAxle
                ? "Source-verified 1-/2-axle Konfiguration_Rollenmodus write (0xEF00) on the AWD/chassis/trans controller — sent as an EXTRA write on Activate only, never on Deactivate."
                : AxleIsInferredOnly
                    ? $"This platform's 1-/2-axle routine (0x{axleRow!.Routine:X4} on 0x{axleRow.Req:X3}) is NOT source-verified — it is never sent. {axleRow.Note}"
                    : "This platform uses the unified on/off roller mode — no separate 1-/2-axle selector.";

            // Each DynoModuleRow captures the axle mode when it is built, which is why an axle
            // change must rebuild the whole table.
            int axleMode = SelectedAxleOption == AxleOptions[1] ? 2 : 1;
            // Rows are ordered by SeqPriority, then by ECU name ignoring case. The unicast ON and
            // OFF loops send in this same order.
            foreach (var m in forPlat.OrderBy(x => x.SeqPriority).ThenBy(x => x.Ecu, StringComparer.OrdinalIgnoreCase))
                Modules.Add(new DynoModuleRow(m, axleMode));

            // BuildSupportSummary reads IsCapturedBroadcast, IsPlatformInferred and
            // IsFunctionalRoller, so it must run after those are set above.
            SupportSummary = BuildSupportSummary(forPlat.Count, platform);
            // Exactly one of the three colour flags ends up true here.
            SummaryIsBad = !IsSupported;
            SummaryIsWarn = IsSupported && IsPlatformInferred;
            SummaryIsOk = IsSupported && !IsPlatformInferred;
            Post(forPlat.Count > 0
                ? $"{forPlat.Count} roller-mode module(s) listed for {PlatformLabel}."
                : SupportSummary);
        }
        catch (Exception ex)
        {
            // Errors from the catalog lookups are only logged. Whatever was set before the throw
            // stays as it is.
            Post("Lookup failed: " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the brand-gate return, so the buttons re-query
            // their CanExecute.
            CheckStatusCommand.NotifyCanExecuteChanged();
            ActivateCommand.NotifyCanExecuteChanged();
            DeactivateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Returns the first matching case, in this order: catalog not loaded, no rows, captured
    /// broadcast, then the row count with an optional note appended. For example, n = 3 on a
    /// verified unicast platform gives "3 modules listed for roller mode (0x04FB)." with nothing
    /// appended.
    /// </summary>
    private string BuildSupportSummary(int n, string platform)
    {
        if (!_cat.Loaded)
            return "Dyno/roller catalog failed to load (dyno_catalog.csv / dyno_axle.csv) — check " + AppData.DataDir +
                   ". This is unrelated to any ECU connection.";
        if (n == 0)
            return "'" + platform + "' has no roller-mode rows in the loaded catalog — activation is disabled " +
                   "to avoid a wrong write. (This is a catalog-data gap for this specific platform, not a connection issue.)";
        // "module" gets an "s" unless n is 1.
        var sb = new System.Text.StringBuilder().Append(n).Append(" module").Append(n == 1 ? "" : "s")
            .Append(" listed for roller mode (0x04FB).");
        // Returns fixed text and discards the count built above.
        if (IsCapturedBroadcast)
            return "Roller mode = one functional broadcast to 0x700 ($2E 04FB), replayed exactly from a working tool's " +
                   "CAN traces (B9 S4 and Polo AW). Check Status reads it back from each module that reports it.";
        // The inferred warning takes precedence, so an inferred functional platform shows only the
        // warning and no functional note.
        if (IsPlatformInferred)
            sb.Append("  ⚠ NOT source-verified for this platform — only the generic broadcast would be sent; confirm on the vehicle.");
        else if (IsFunctionalRoller)
            sb.Append($"  ✓ Activation is a FUNCTIONAL broadcast to 0x{FuncAddressHex} (sent to every fitted module). " +
                      "There's no roller-status read-back on the broadcast — read DTCs afterwards: it must log C10EE0.");
        return sb.ToString();
    }

    // ---- Commands -------------------------------------------------------

    private bool CanCheckStatus => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCheckStatus))]
    private async Task CheckStatus()
    {
        // The lambda runs on a background thread inside RunWithAutoConnect.
        await RunWithAutoConnect(async (client) =>
        {
            // Stops when the identity can't be resolved or the platform has no rows. The failure
            // state is already on screen.
            if (!await ResolveAndLoadPlatformAsync(client)) return;
            // Captured-broadcast platforms read the fixed VagStatusModules list instead of the
            // catalog rows. Passing null means no state is expected, so results are only coloured,
            // not judged.
            if (IsCapturedBroadcast) { VagCheckStatus(client, null); return; }

            // Nothing is sent: the broadcast has no per-module address to query.
            if (IsFunctionalRoller)
            {
                Post("[Check status] functional-broadcast platform -- no addressable per-ECU status read.");
                return;
            }
            Post("[Check status] " + PlatformLabel);
            foreach (var row in Modules)
            {
                var m = row.Module;
                // Rows without an address or a status DID are skipped silently.
                if (!m.HasAddr || string.IsNullOrEmpty(m.StatusDid)) continue;
                // StatusDid is a hex string without a prefix, so "04FB" parses to 0x04FB. A
                // malformed string throws, which RunWithAutoConnect logs as "Action failed",
                // ending the loop.
                ushort statusDid = ushort.Parse(m.StatusDid, NumberStyles.HexNumber);
                // Null means no usable value came back, and the client's last response text is
                // shown instead.
                int? val = client.DynoStatusAt(m.ReqId, m.RespId, statusDid);
                string line;
                if (val is null)
                    line = client.DynoLastResp is { } lr ? lr : "";
                else if (row.IsEngine)
                {
                    // The coordinator's roller status: low nibble = roller state (non-zero = active),
                    // high nibble = an error code (other modules may refuse while it is set).
                    int errNib = val.Value >> 4 & 0xF;
                    // For example, 0x21 gives error nibble 2 and state nibble 1, so the line reads
                    // "ACTIVE -- ERROR 0x2 ... (0x21)". A value of 0x00 reads "inactive, no error
                    // (0x00)".
                    line = (val.Value & 0xF) != 0 ? "ACTIVE" : "inactive";
                    line += errNib != 0 ? $" -- ERROR 0x{errNib:X1} (this is why other modules may refuse the roller write)" : ", no error";
                    line += $" (0x{val.Value:X2})";
                }
                else
                    line = (val.Value & 0xF) != 0 ? $"ACTIVE (0x{val.Value:X2})" : $"inactive (0x{val.Value:X2})";
                // The coordinator row is tagged, so its error nibble can be matched against
                // refusals from the other modules.
                Post($"  {row.Ecu}{(row.IsEngine ? " [roller COORDINATOR]" : "")} (0x{m.ReqId:X3}): {line}");
            }
        });
    }

    private bool CanActivate => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task Activate()
    {
        // The axle mode is read once, before the background work starts, so the whole activation
        // uses one value.
        int axleMode = SelectedAxleOption == AxleOptions[1] ? 2 : 1; // 2 = two-axle, else one-axle
        await RunWithAutoConnect(async (client) =>
        {
            if (!await ResolveAndLoadPlatformAsync(client)) return;
            Post("[Turn dyno mode ON] " + PlatformLabel +
                " -- suppresses ESP/traction, logs DTC C10EE0. Dyno use only.");

            // Captured-broadcast platforms return after their own sequence, and none of the code
            // below runs for them.
            if (IsCapturedBroadcast) { await VagSetAsync(client, on: true); return; }

            // Functional-broadcast platform: one 04FB write to the shared functional address
            // reaches the whole platform — no per-ECU unicast, so no coordinator needed either.
            if (IsFunctionalRoller)
            {
                // The adapter's functional id is swapped only for the duration of this one send.
                BroadcastOnPlatformId(client, () => client.DynoBroadcast(true));
                // Success is judged from the response text: anything not ending in " 0 acks" is
                // shown as good.
                PostDyno(!client.DynoLastResp.EndsWith(" 0 acks"),
                         $"  functional broadcast (0x{FuncAddressHex}): " + client.DynoLastResp);
                return;
            }
            // Unicast platforms: set the roller COORDINATOR (the engine module) FIRST and try to confirm it
            // active before touching the other modules — they may refuse (0x24) while the coordinator
            // is still inactive.
            var coordRow = Modules.FirstOrDefault(r => r.IsEngine && r.Module.HasAddr && r.IsAttested);
            // The coordinator is the first engine row that has an address and is attested. If none
            // qualifies, coordSet stays false and the 0x24 retry below is never tried.
            bool coordSet = false;
            if (coordRow is not null)
            {
                var c = coordRow.Module;
                // The write result only gates the confirmation poll. coordSet is set even when the
                // write failed, so later 0x24 refusals still re-send it.
                bool ok = client.DynoWriteAt(c.ReqId, c.RespId, c.WriteDidValue, c.ActivateValue(axleMode));
                Post($"  {coordRow.Ecu} (0x{c.ReqId:X3}) [roller COORDINATOR -- set first] {coordRow.ActivatePreview}: " + client.DynoLastResp);
                coordSet = true;
                // Polling needs a status DID. Without one, the other modules are written straight
                // away.
                if (ok && !string.IsNullOrEmpty(c.StatusDid))
                {
                    ushort stDid = ushort.Parse(c.StatusDid, NumberStyles.HexNumber);
                    var start = DateTime.UtcNow;
                    bool confirmed = false;
                    // Polls for up to 1.5 s with a 120 ms pause between reads, so at most 13
                    // reads. A non-zero low nibble counts as active, the same test CheckStatus
                    // uses.
                    while ((DateTime.UtcNow - start).TotalMilliseconds < 1500)
                    {
                        int? v = null;
                        // A failed read is treated like an inactive reply, so polling continues
                        // until the time runs out.
                        try { v = client.DynoStatusAt(c.ReqId, c.RespId, stDid); } catch { }
                        if (v is int vv && (vv & 0xF) != 0) { confirmed = true; break; }
                        await Task.Delay(120);
                    }
                    // An unconfirmed state is only logged, and activation continues either way.
                    Post("    coordinator roller state: " +
                        (confirmed ? "CONFIRMED active before the other modules" : "not confirmed within 1.5s -- proceeding, others may 0x24"));
                }
            }
            foreach (var row in Modules)
            {
                // Skips the coordinator, which was written above, so it is not written twice.
                if (ReferenceEquals(row, coordRow)) continue; // already set above
                var m = row.Module;
                // Status-only rows are read by Check Status and never written.
                if (!m.IsWriteRole) continue;
                if (!m.HasAddr)
                {
                    Post($"  {row.Ecu}: no CAN address, skipped");
                    continue;
                }
                // Routine rows are started through DynoAxleRoutine with true. DID rows get the
                // value for the chosen axle mode.
                bool ok = m.IsRoutineWrite
                    ? client.DynoAxleRoutine(m.ReqId, m.RespId, m.WriteDidValue, true)
                    : client.DynoWriteAt(m.ReqId, m.RespId, m.WriteDidValue, m.ActivateValue(axleMode));
                // Captured straight after the send, because the later axle-config write replaces
                // DynoLastResp.
                string resp = client.DynoLastResp;
                // 0x24 / 'not in correct state' = this module requires the coordinator's roller state.
                // Re-send the coordinator's write and retry.
                if (!ok && coordSet && coordRow is not null && resp is not null &&
                    resp.IndexOf("0x24", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Runs at most once per module, and only when the send failed, a coordinator
                    // was written, and the response mentions 0x24 ignoring case. The coordinator
                    // is re-written, then after 150 ms the module write is repeated and reported
                    // with a suffix.
                    var c = coordRow.Module;
                    // An error re-sending the coordinator is swallowed, so the module retry still
                    // runs.
                    try { client.DynoWriteAt(c.ReqId, c.RespId, c.WriteDidValue, c.ActivateValue(axleMode)); } catch { }
                    await Task.Delay(150);
                    if (!m.IsRoutineWrite)
                        client.DynoWriteAt(m.ReqId, m.RespId, m.WriteDidValue, m.ActivateValue(axleMode));
                    else
                        client.DynoAxleRoutine(m.ReqId, m.RespId, m.WriteDidValue, true);
                    resp = client.DynoLastResp + "  (after coordinator retry)";
                }
                // Shown green only when the response text starts with "accepted".
                PostDynoResp($"  {row.Ecu} (0x{m.ReqId:X3}) {row.ActivatePreview}: {resp}", resp);
                // On activation only, modules with axle config get a second write after the roller
                // write, logged without colour.
                if (m.HasAxleConfig)
                {
                    client.DynoWriteAt(m.ReqId, m.RespId, m.AxleConfigDidValue, m.AxleConfigByte(axleMode));
                    Post($"    axle-config {row.AxlePreview}: " + client.DynoLastResp);
                }
            }
        });
    }

    private bool CanDeactivate => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDeactivate))]
    private async Task Deactivate()
    {
        await RunWithAutoConnect(async (client) =>
        {
            if (!await ResolveAndLoadPlatformAsync(client)) return;
            Post("[Turn dyno mode OFF] " + PlatformLabel);

            // Captured-broadcast platforms switch off through the same sequence as ON, with on set
            // to false.
            if (IsCapturedBroadcast) { await VagSetAsync(client, on: false); return; }

            // One broadcast switches the whole platform off, with no per-module writes.
            if (IsFunctionalRoller)
            {
                BroadcastOnPlatformId(client, () => client.DynoBroadcast(false));
                PostDyno(!client.DynoLastResp.EndsWith(" 0 acks"),
                         $"  functional broadcast (0x{FuncAddressHex}): " + client.DynoLastResp);
                return;
            }
            foreach (var row in Modules)
            {
                var m = row.Module;
                // Rows not flagged WriteOnDeactivate are left alone, and there is no coordinator
                // ordering when switching off.
                if (!m.HasAddr || !m.WriteOnDeactivate)
                {
                    Post($"  {row.Ecu}: skipped (no address, or config-only module)");
                    continue;
                }
                // Routine rows are stopped with false. DID rows get OffValue, which never depends
                // on the axle mode.
                if (m.IsRoutineWrite)
                    client.DynoAxleRoutine(m.ReqId, m.RespId, m.WriteDidValue, false); // routine write = stop
                else
                    client.DynoWriteAt(m.ReqId, m.RespId, m.WriteDidValue, m.OffValue);
                // Green only when the response starts with "accepted", the same rule as
                // activation.
                PostDynoResp($"  {row.Ecu} (0x{m.ReqId:X3}) {row.DeactivatePreview}: {client.DynoLastResp}", client.DynoLastResp);
            }
        });
    }

    // ---- Internals ------------------------------------------------------

    /// <summary>
    /// Send <paramref name="send"/> with the adapter's functional id set to the platform's shared
    /// functional address (<see cref="FuncAddressHex"/>), then restore it.
    /// </summary>
    private void BroadcastOnPlatformId(LogPatchClient client, Action send)
    {
        // FuncAddressHex is parsed as hex, so "7DF" gives 0x7DF. Func11 is saved first, so the
        // finally restores it even if the send throws.
        uint addr = Convert.ToUInt32(FuncAddressHex, 16);
        uint old = client.Func11;
        client.SetFunc11(addr);
        try { send(); }
        finally { client.SetFunc11(old); }
    }

    /// <summary>
    /// VAG dyno/roller broadcast on functional id 0x700: extended session (10 83) first, then
    /// SID $2E DID $04FB, then the extra catalog writes. On deactivation it can also clear the
    /// fault codes the mode logged (OBD 04 and UDS 14 FF FF FF), then reads the state back.
    /// </summary>
    private async Task VagSetAsync(LogPatchClient client, bool on)
    {
        // Formats as "0x700" for the log lines.
        string addr = "0x" + VagFunctionalId.ToString("X3");
        // Extended-session prime; a negative result means the connection can't send a CAN functional broadcast.
        if (client.BroadcastOn(VagFunctionalId, new byte[] { 0x10, 0x83 }, 600) < 0)
        { Post("  This car's roller mode is a CAN functional broadcast; " +
                             "the current connection is not CAN ISO-TP. Connect over CAN."); return; }
        // The roller write carries 01 for on and 00 for off. A return above zero is reported as
        // the engine's positive reply.
        int v = client.BroadcastOn(VagFunctionalId,
            new byte[] { 0x2E, 0x04, 0xFB, (byte)(on ? 1 : 0) }, 1500);
        PostDyno(v > 0, $"  {addr} 10 83 (extended session), then 2E 04FB {(on ? "01" : "00")}: " +
                   (v > 0 ? "engine confirmed (6E)." : "no positive reply seen from the engine."));
        // The extra catalog writes follow the broadcast in both directions. Only activation adds
        // the axle-config writes.
        VagExtraWrites(client, on);
        // Fault clearing happens only on switch-off and only when the option is ticked.
        if (!on && ClearDtcsAfterOff)
        {
            // Clear the fault codes the mode logged: OBD 04, then UDS 14 FF FF FF, each after
            // re-entering the extended session.
            client.BroadcastOn(VagFunctionalId, new byte[] { 0x10, 0x83 }, 600);
            // Each clear is sent after re-entering the extended session. The pair counts as
            // cleared if either reply was positive, and a clear with no positive reply is listed
            // as "sent".
            int obd = client.BroadcastOn(VagFunctionalId, new byte[] { 0x04 }, 1500);
            client.BroadcastOn(VagFunctionalId, new byte[] { 0x10, 0x83 }, 600);
            int uds = client.BroadcastOn(VagFunctionalId, new byte[] { 0x14, 0xFF, 0xFF, 0xFF }, 2500);
            bool cleared = obd > 0 || uds > 0;
            PostDyno(cleared, $"  cleared fault codes the mode logged (C10EE0): OBD 04 {(obd > 0 ? "ok" : "sent")}, UDS 14 FF FF FF {(uds > 0 ? "ok" : "sent")}.");
        }
        // The return to the default session is sent whether or not clearing ran, and its result is
        // ignored.
        client.BroadcastOn(VagFunctionalId, new byte[] { 0x10, 0x81 }, 300); // back to the default session
        await Task.Delay(300); // let the modules' responses land before reading
        // Reads back with the expected state, so each module is coloured by whether it matches.
        VagCheckStatus(client, on);
    }

    /// <summary>
    /// Routes the line to PostGood when ok is true, and to PostError otherwise.
    /// </summary>
    private static void PostDyno(bool ok, string line)
    {
        if (ok) PostGood(line);
        else PostError(line);
    }

    /// <summary>
    /// A null response, or any text not starting with "accepted" (case-sensitive), is shown as an
    /// error.
    /// </summary>
    private static void PostDynoResp(string line, string? resp)
    {
        bool ok = resp is not null && resp.StartsWith("accepted", StringComparison.Ordinal);
        PostDyno(ok, line);
    }

    /// <summary>
    /// Sends the VAG catalog rows that aren't the shared 04FB roller DID (routines or other DIDs),
    /// and on activation each row's 1-/2-axle configuration write.
    /// </summary>
    private void VagExtraWrites(LogPatchClient client, bool on)
    {
        // Same mapping as Activate: the second option gives 2, anything else gives 1.
        int axleMode = SelectedAxleOption == AxleOptions[1] ? 2 : 1;
        foreach (var row in Modules)
        {
            var m = row.Module;
            // Only write-role rows with an address are considered.
            if (!m.IsWriteRole || !m.HasAddr) continue;
            // The shared 04FB DID is already covered by the broadcast, so only routines and other
            // DIDs are written per module here.
            bool capturedTarget = m.IsRoutineWrite || m.WriteDidValue != 0x04FB;
            // On switch-off, only rows flagged WriteOnDeactivate are sent, and they get OffValue
            // or a routine stop.
            if (capturedTarget && (on || m.WriteOnDeactivate))
            {
                bool ok;
                if (m.IsRoutineWrite) ok = client.DynoAxleRoutine(m.ReqId, m.RespId, m.WriteDidValue, on);
                else ok = client.DynoWriteAt(m.ReqId, m.RespId, m.WriteDidValue, on ? m.ActivateValue(axleMode) : m.OffValue);
                PostDynoResp($"  {row.Ecu} (0x{m.ReqId:X3}) {(on ? row.ActivatePreview : row.DeactivatePreview)}: {client.DynoLastResp}", client.DynoLastResp);
            }
            // The axle configuration is written on activation only.
            if (on && m.HasAxleConfig)
            {
                bool ok = client.DynoWriteAt(m.ReqId, m.RespId, m.AxleConfigDidValue, m.AxleConfigByte(axleMode));
                PostDynoResp($"    {row.Ecu} axle-config {row.AxlePreview}: {client.DynoLastResp}", client.DynoLastResp);
            }
        }
    }

    /// <summary>
    /// Modules asked for their roller state (22 04FB) by <see cref="VagCheckStatus"/>.
    /// </summary>
    private static readonly (uint req, uint resp, string name)[] VagStatusModules =
    {
        (0x7E0, 0x7E8, "Engine"),
        (0x7E1, 0x7E9, "Transmission"),
        (0x757, 0x7C1, "Adaptive cruise"),
        (0x714, 0x77E, "Instrument cluster"),
        (0x713, 0x77D, "ABS / ESP"),
    };

    /// <summary>
    /// Reads 22 04FB from each fixed module and counts how many answered (read) and how many report
    /// non-zero (on). A null expectOn means a plain status check. True or false means a read-back
    /// after a switch, where mismatches show as errors. For example, 3 answered with 2 non-zero
    /// gives "Mixed: 2 of 3 modules report ON." as an error.
    /// </summary>
    private void VagCheckStatus(LogPatchClient client, bool? expectOn)
    {
        Post("[Check status] " + PlatformLabel + ": 22 04FB on each module that may report it");
        int read = 0, on = 0;
        foreach (var (req, resp, name) in VagStatusModules)
        {
            int? v = client.DynoStatusAt(req, resp, 0x04FB);
            if (v is null)
            {
                // A null value is explained from the last response: text containing 0x31 means the
                // module doesn't report the state, and text starting with "no response" means not
                // fitted. Anything else is printed as it is.
                string? r = client.DynoLastResp;
                Post($"  {name} (0x{req:X3}): " +
                    (r?.Contains("0x31") == true ? "does not report roller state" : r?.StartsWith("no response") == true ? "not fitted / no reply" : r));
                continue;
            }
            read++;
            // Any non-zero value counts as on here, unlike the low-nibble test used on the catalog
            // rows.
            bool mOn = v.Value != 0;
            if (mOn) on++;
            string line = $"  {name} (0x{req:X3}): {(mOn ? "ON" : "off")} (0x{v.Value:X2})";
            // With an expected state, each line is green when it matches and red otherwise.
            // Without one, only modules that are on are shown green.
            if (expectOn is { } want) PostDyno(mOn == want, line);
            else if (mOn) PostGood(line);
            else Post(line);
        }
        // With nothing read, no summary can be judged. It counts as an error only when a switch
        // was expected.
        if (read == 0)
        {
            if (expectOn is null) Post("  No module reported the roller state.");
            else PostError("  No module reported the roller state -- can't confirm it switched.");
            return;
        }
        // All on gives ON, none on gives OFF, and anything in between gives Mixed.
        string summary = on == read ? "  Dyno mode is ON." : on == 0 ? "  Dyno mode is OFF." : $"  Mixed: {on} of {read} modules report ON.";
        // With no expectation, only all-on counts as good, and all-off then falls through to a
        // plain line.
        bool expectOk = expectOn is { } o ? (o ? on == read : on == 0) : on == read;
        // Mixed states (1 of N report active) are a warning regardless of expectation.
        if (on != read && on != 0) PostError(summary);
        else if (expectOk) PostGood(summary);
        else if (expectOn is not null) PostError(summary);
        else Post(summary);
    }

    /// <summary>
    /// Identify the connected car from its own ECU identity and load the matching platform
    /// (F197 name, F19E ODX id, F187 part — see <see cref="EcuIdentity"/>/<see cref="MeasCatalog.VariantPlatform"/>).
    /// Returns false — and leaves the UI clearly in a "couldn't detect" state — if the ECU
    /// doesn't answer, or the identity isn't one this app knows. Runs on the background (job)
    /// thread; marshals the actual LoadPlatform() UI update through Dispatcher.UIThread.
    /// </summary>
    private async Task<bool> ResolveAndLoadPlatformAsync(LogPatchClient client)
    {
        // Runs on the background thread inside RunWithAutoConnect.
        Post("Reading ECU identity (F197 name / F19E ODX id / F187 part)…");
        // All three identity values come from one call. Any one non-empty value is enough to try
        // resolving.
        var (name, odx, part) = EcuIdentity.ReadAll(client);
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(odx) && string.IsNullOrEmpty(part))
        {
            Post("ECU didn't answer any identity DIDs (F187/F197/F19E) -- platform unknown, refusing to guess.");
            // The bound state is reset on the UI thread. Clearing _currentPlatform also makes
            // later axle changes do nothing.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _currentPlatform = "";
                Modules.Clear();
                PlatformLabel = "Connected — identity unknown";
                IsSupported = false;
                SupportSummary = "This ECU didn't answer F187/F197/F19E, so its platform can't be resolved — " +
                                 "activation is disabled to avoid writing to the wrong module addresses.";
                SummaryIsBad = true; SummaryIsWarn = false; SummaryIsOk = false;
            });
            return false;
        }

        _meas.EnsureLoaded(); // VariantPlatform() needs the module-variant map
        // The ODX id, name and part are passed together. An empty result means no known platform.
        string plat = _meas.VariantPlatform(odx, name, part);
        if (string.IsNullOrEmpty(plat))
        {
            Post($"Identity read (name='{name}' odx='{odx}' part='{part}') did not resolve to a known platform.");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _currentPlatform = "";
                Modules.Clear();
                PlatformLabel = "Connected — platform not recognised";
                IsSupported = false;
                SupportSummary = "This ECU's identity doesn't match a known roller-mode platform in the catalog — " +
                                 "activation is disabled to avoid a wrong write.";
                SummaryIsBad = true; SummaryIsWarn = false; SummaryIsOk = false;
            });
            return false;
        }

        Post("Platform resolved from ECU identity: " + plat + ".");
        // LoadPlatform changes bound collections, so it runs on the UI thread. The empty brand
        // hint means the brand comes only from catalog rows.
        await Dispatcher.UIThread.InvokeAsync(() => LoadPlatform(plat, ""));
        // Read after the UI-thread load has completed, so it reflects this platform. False stops
        // the caller before any send.
        return IsSupported;
    }

    /// <summary>
    /// Reload the module table whenever the axle dropdown changes (only if a platform is
    /// already loaded — a no-op otherwise).
    /// </summary>
    partial void OnSelectedAxleOptionChanged(string value)
    {
        // Rebuilds the same platform, so each row's axle-dependent values and previews follow the
        // new selection.
        if (_currentPlatform.Length > 0) LoadPlatform(_currentPlatform, "");
    }

    /// <summary>
    /// Run <paramref name="action"/> on a J2534 connection opened via the app's saved connection
    /// settings, then close it again — connect only when Check Status / Turn dyno mode ON /
    /// Turn dyno mode OFF is clicked, disconnect as soon as that one action's done. If a connection
    /// is already open (<see cref="ConnectionService.IsConnected"/>), it's reused as-is and left open on exit.
    /// </summary>
    private async Task RunWithAutoConnect(Func<LogPatchClient, Task> action)
    {
        // Set before anything else, so the buttons are disabled while connecting as well.
        IsBusy = true;
        // Tracks ownership: only a connection opened here is closed in finally, and a borrowed one
        // is left open.
        bool openedHere = false;
        try
        {
            if (!ConnectionService.Instance.IsConnected)
            {
                // Without saved settings nothing is attempted, and the finally only clears IsBusy.
                if (!ConnectionService.Instance.CanConnectWithLastSettings)
                {
                    Post("No connection configured -- set a device (or BMW ENET host) in the connection bar at the top of the" +
                        " window.");
                    return;
                }
                Post("Connecting…");
                try
                {
                    // The blocking connect runs off the UI thread. openedHere is set only if it
                    // returns without throwing.
                    await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings());
                    openedHere = true;
                }
                catch (Exception ex)
                {
                    Post("Connect failed: " + ex.Message);
                    return;
                }
            }

            // Read after connecting. A null client ends the action, and a connection opened here
            // is still closed.
            var client = ConnectionService.Instance.Client;
            if (client is null)
            {
                Post("Not connected.");
                return;
            }
            try
            {
                // The action runs on the thread pool, so its UI updates go through the dispatcher.
                // Any exception it throws is logged and does not skip the disconnect.
                await Task.Run(() => action(client));
            }
            catch (Exception ex)
            {
                Post("Action failed: " + ex.Message);
            }
        }
        finally
        {
            if (openedHere)
            {
                try
                {
                    // Disconnect errors are logged rather than thrown, so IsBusy is still cleared.
                    ConnectionService.Instance.Disconnect();
                    Post("Disconnected.");
                }
                catch (Exception ex)
                {
                    Post("Disconnect error: " + ex.Message);
                }
            }
            IsBusy = false;
        }
    }

    /// <summary>
    /// Generated change hook for IsBusy. The CanExecute properties only read IsBusy, so this
    /// re-query is what greys the buttons out while an action runs.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        CheckStatusCommand.NotifyCanExecuteChanged();
        ActivateCommand.NotifyCanExecuteChanged();
        DeactivateCommand.NotifyCanExecuteChanged();
    }
}
