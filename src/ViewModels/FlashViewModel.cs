/*
 * Restores an ECU to its stock software and updates its factory software. BackToStockAsync
 * connects if needed, fetches the stock file through LicenseClient and decrypts it.
 * FlashBackToStockAsync then checks that the bytes form a Simos18 container, marks every block for
 * writing and runs FlashSequence while it holds the bus exclusively. The result decides whether
 * the server charge ticket is committed or released, and a successful restore tells the server the
 * VIN is locked again. Commit and relock calls that cannot reach the server are stored as pending
 * entries in AppSettings, and FlushPendingAsync retries them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using RamLogger;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// Flash tab: scan, decrypt and flash an encrypted flashing file through the same J2534 logger interface that talks to the ECU.
/// </summary>
public sealed partial class FlashViewModel : ViewModelBase, ICustomisationHost
{
    /// <summary>
    /// An MG1 stock file already matched in _backToStockMg1Frf takes the MG1 path; otherwise
    /// _backToStockFileId must be set. The busy and flash-session flags are raised before the try.
    /// The finally then always clears them, and it resolves the charge ticket on every exit path.
    /// </summary>
    public async Task BackToStockAsync()
    {
        if (_backToStockMg1Frf != null)
        {
            await BackToStockMg1Async(false, "", "");
            return;
        }
        if (_backToStockFileId == null)
        {
            StatusText = "Back to Stock: find the stock file first.";
            return;
        }

        string id = _backToStockFileId;
        // The hook is captured before the first await, so the whole run uses the same confirmation
        // callback.
        Func<string, string, string, Task<bool>>? hook = ConfirmHook;
        // The ticket stays empty until a fetch returns. ResolveChargeTicketAsync ignores an empty
        // ticket, so a run that stops before the fetch has nothing to release. bsCompleted turns
        // true only after a successful flash, so the finally commits the credit only then.
        string bsTicket = "";
        bool bsCompleted = false;
        IsBusy = true;
        ConnectionService.Instance.IsFlashSession = true;
        ConnectCommand.NotifyCanExecuteChanged();
        FlashCommand.NotifyCanExecuteChanged();
        try
        {
            if (!ConnectionService.Instance.IsConnected)
            {
                // A connection is tried only if saved settings exist or the user selects a device
                // now. Otherwise the run stops before anything is fetched or charged.
                if (!ConnectionService.Instance.CanConnectWithLastSettings && !ConnectionService.Instance.EnsureDeviceSelected())
                {
                    StatusText = "No connection configured -- set a device (or BMW ENET host) in the connection bar at the top of the window.";
                    return;
                }
                StatusText = "Connecting...";
                try
                {
                    // Connecting runs on the thread pool so the UI stays responsive; any exception
                    // is shown as the status and ends the run.
                    await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings(null));
                }
                catch (Exception ex)
                {
                    StatusText = "Connect failed: " + ex.Message;
                    return;
                }
            }

            StatusText = "Fetching the genuine stock file...";
            byte[]? fetched;
            try
            {
                fetched = await Task.Run(() => LicenseClient.FetchFlashfileFetch(id, "", "", true));
            }
            catch (Exception ex)
            {
                StatusText = "Could not fetch the stock file: " + ex.Message;
                return;
            }
            // The ticket is read before the null check. A failed fetch that still produced a
            // reservation is then released by the finally.
            bsTicket = LicenseClient.LastChargeTicket;
            if (fetched == null)
            {
                string reason = string.IsNullOrEmpty(LicenseClient.LastFlashfileError) ? "the server returned no data" : LicenseClient.LastFlashfileError;
                StatusText = "Could not fetch the stock file: " + reason;
                return;
            }

            byte[] plain;
            // Ids prefixed "local:" arrive as plain bytes and are used as they are. Every other id
            // is encrypted and goes through the two-step unwrap below.
            if (id.StartsWith("local:", StringComparison.Ordinal))
            {
                plain = fetched;
            }
            else
            {
                byte[]? wrappedFek = LicenseClient.LastFlashfileWrappedFek;
                // The wrapped file key is decrypted with a key derived by LicenseClient, and that
                // file key then decrypts the file. Each failure ends the run with a status
                // message, and the ticket is released.
                byte[]? kek = LicenseClient.DeriveFlashfileUnwrapKek("", "");
                if (wrappedFek == null || kek == null)
                {
                    StatusText = "The stock file could not be opened (missing encryption key material).";
                    return;
                }
                byte[] fek;
                try
                {
                    fek = FlashfileCrypto.DecryptWithKey(wrappedFek, kek);
                }
                catch (Exception ex)
                {
                    StatusText = "The stock file could not be opened (" + ex.Message + ").";
                    return;
                }
                try
                {
                    plain = FlashfileCrypto.DecryptWithKey(fetched, fek);
                }
                catch (Exception ex)
                {
                    StatusText = "The stock file could not be opened (" + ex.Message + ").";
                    return;
                }
            }

            IsFlashing = true;
            ProgressPct = 0;
            FlashPhaseText = "Starting...";
            FlashStatusText = "";
            FlashStatusIsError = false;
            FlashStatusIsDone = false;
            EtaText = "";
            // The Progress instance is created on the UI thread, so its lines are posted back
            // there. onStatus may fire on the worker thread, so its property writes go through
            // RunOnUi. OverallPct is clamped to 0..100: 104 shows as 100 and -3 as 0.
            var progress = new Progress<string>(line => FlashStatusText = line);
            // This flag and the failed-flash alert are reset before each run, so nothing from an
            // earlier flash carries over.
            _wireStarted = false;
            ClearFlashFailedAlert();
            Action<FlashStatus> onStatus = s =>
            {
                NoteFlashPhase(s.Phase);
                RunOnUi(() =>
                {
                    ProgressPct = Math.Max(0, Math.Min(100, s.OverallPct));
                    FlashPhaseText = BuildPhaseLabel(s);
                    FlashStatusIsError = s.Phase == "fail";
                    EtaText = UpdateEta(s, EtaText);
                });
            };

            var (ok, message) = await FlashBackToStockAsync(plain, progress, onStatus);
            FlashStatusIsDone = ok;
            FlashStatusIsError = !ok;
            EtaText = "";
            if (ok)
                ProgressPct = 100;

            // A failure after writing began changes the advice from switching the ignition off to
            // running Back to Stock again at once.
            bool failedAfterWrite = FailedAfterWritingStarted(ok, message);
            StatusText = (ok ? "Back to Stock complete. " : message + " ")
                + (failedAfterWrite
                    ? "BACK TO STOCK FAILED AFTER WRITING STARTED -- the ECU may have a bad file. Run Back to Stock again straight away."
                    : "Turn the ignition OFF now.");

            if (ok)
            {
                bsCompleted = true;
                PostGood("[Back to Stock] " + message);
                // The server is told about the relock before the completion dialog is awaited, so
                // that update does not wait for the user to dismiss the dialog.
                await MarkVinLockedAfterRestoreAsync();
                if (hook != null)
                    await hook("Back to Stock complete", "The ECU has been restored to its genuine factory software.\n\nTurn the ignition OFF now.", "OK");
            }
            else
            {
                PostError("[Back to Stock] " + message);
                // The failed-flash alert is raised only when writing had started; a failure before
                // writing only posts the error line.
                if (failedAfterWrite)
                    await RaiseFlashFailedAlertAsync(hook, message, true);
            }
        }
        catch (Exception ex)
        {
            // This catches any exception the steps above did not handle. The short message goes to
            // the activity log, and the full exception goes to the archive log through level 5.
            FlashStatusIsError = true;
            FlashStatusIsDone = false;
            PostError("[Back to Stock] unexpected error: " + ex.Message);
            PostFlashLog("[Back to Stock] unexpected error: " + ex, 5);
            StatusText = "Back to Stock failed: " + ex.Message + " Turn the ignition OFF now.";
        }
        finally
        {
            // The ticket is resolved first. The flags are then cleared and the command states
            // requeried, so Connect and Flash become available again only after the server call.
            await ResolveChargeTicketAsync(bsTicket, bsCompleted);
            IsBusy = false;
            IsFlashing = false;
            ConnectCommand.NotifyCanExecuteChanged();
            FlashCommand.NotifyCanExecuteChanged();
            ConnectionService.Instance.IsFlashSession = false;
        }
    }

    /// <summary>
    /// Returns (ok, message) and catches the exceptions of each step itself. It refuses on any
    /// doubt: no unique match, a file that needs a hand-off to another path, a family other than
    /// Simos18, or content that cannot be built. Only a Simos18 container with a resolved block
    /// layout reaches the ECU.
    /// </summary>
    async Task<(bool, string)> FlashBackToStockAsync(byte[] decryptedFile, IProgress<string> progress, Action<FlashStatus> status)
    {
        if (decryptedFile == null || decryptedFile.Length == 0)
            return (false, "The decrypted file was empty.");

        progress.Report("Identifying the file...");
        FlashFileInfo info;
        try
        {
            info = FlashFileDetector.Detect(decryptedFile);
        }
        catch (Exception ex)
        {
            return (false, "Could not inspect the file: " + ex.Message);
        }

        // Best is null when detection could not single out one candidate; info.Headline is passed
        // into the message as context.
        FlashCandidate best = info.Best;
        if (best == null)
            return (false, "This file's content was not uniquely identified as a known flashable image (" + info.Headline + "). Refusing rather than guess which ECU format it is.");
        if (best.HandOff != null)
            return (false, "This file is \"" + best.Label + "\", which needs " + best.HandOff + ", not a plain Simos18 restore. Refusing rather than force it through the wrong path.");
        if (best.Family != FlashFamily.Simos18 && best.Family != FlashFamily.Simos18Generic)
            return (false, "This file was identified as \"" + best.Label + "\", not a Simos18 container. Refusing rather than flash it as the wrong family.");
        if (!best.CanBuild)
            return (false, string.IsNullOrEmpty(best.BlockReason) ? "This file could not be parsed into flashable content." : best.BlockReason);

        progress.Report("Building the flash container...");
        FlashBuildResult build;
        try
        {
            build = FlashFileDetector.TryBuild(decryptedFile, best, "backtostock.frf");
        }
        catch (Exception ex)
        {
            return (false, "Could not build the flash container: " + ex.Message);
        }
        if (!build.Ok || build.Container == null)
            return (false, string.IsNullOrEmpty(build.Error) ? "The file could not be parsed into flashable content." : build.Error);

        FlashContainer fc = build.Container;
        // The name is set again after the build because the bus-hold label below uses it.
        fc.FileName = "backtostock.frf";

        // A Simos18 match is accepted directly. Simos18Generic is accepted only if
        // Simos18Codec.FamilyOf resolves a family table for the container, and an exception there
        // counts as unresolved.
        bool knownLayout = best.Family == FlashFamily.Simos18;
        if (!knownLayout)
        {
            try
            {
                knownLayout = Simos18Codec.FamilyOf(fc) != null;
            }
            catch
            {
                knownLayout = false;
            }
        }
        if (!knownLayout)
            return (false, "This container's block layout did not resolve to a known Simos18 family table. Refusing rather than guess which blocks are safe to write on an unrecognised layout.");

        int flashCount = 0;
        // Every block is marked for writing, so the restore is always a full rewrite. flashCount
        // feeds the block count in the success message.
        foreach (FlashBlock block in fc.Blocks)
        {
            block.ShouldFlash = true;
            flashCount++;
        }
        if (flashCount == 0)
            return (false, "This file has no blocks to write.");

        LogPatchClient client = ConnectionService.Instance.Client;
        if (client == null)
            return (false, "Not connected.");

        progress.Report("Preparing the ECU connection for flashing...");
        bool cancelRequested = false;
        bool ok = false;
        string? runError = null;
        // The exclusive lock is set outside the worker and cleared in the finally. It therefore
        // covers the whole run, even when Task.Run throws.
        ConnectionService.Instance.IsExclusiveLocked = true;
        try
        {
            await Task.Run(() =>
            {
                // The watchdog is suspended for the flash. The nested finally resumes it even if
                // releasing the bus hold throws.
                ConnectionService.Instance.SuspendLinkWatchdog();
                IDisposable? busHold = null;
                try
                {
                    try
                    {
                        // If the bus cannot be held, runError carries the reason out and the
                        // worker returns before the ECU is touched.
                        busHold = client.HoldBus("backtostock: " + (fc.FileName ?? "container"), 3000);
                    }
                    catch (Exception ex)
                    {
                        runError = "Cannot acquire the bus for flashing: " + ex.Message + " (close any other screen doing live polling and retry).";
                        return;
                    }

                    progress.Report("Opening a clean flash session...");
                    // The channel must reopen and the client must still report connected; either
                    // failure stops the run before any write.
                    if (!client.ReconnectCleanCan(ln => progress.Report(ln)) || !client.Connected)
                    {
                        runError = "Could not reopen a fresh CAN channel for flash. Disconnect and retry.";
                        return;
                    }
                    // This sleep runs inside Task.Run, so it blocks a pool thread, not the UI.
                    Thread.Sleep(600);

                    // The worker-thread mark is set only around FlashSequence.Run and is reset in
                    // the finally, even if the sequence throws.
                    client.MarkFlashWorkerThread(true);
                    try
                    {
                        progress.Report("Writing to the ECU -- do not interrupt...");
                        // Log lines go both to the app log and to the progress text through
                        // FlashLogAndStatus. Status events go to the onStatus callback built in
                        // BackToStockAsync.
                        ok = FlashSequence.Run(client, fc, 0x11, true, false, FlashLogAndStatus(progress), status,
                            () => cancelRequested, false, null, 0, false, true, false);
                    }
                    finally
                    {
                        client.MarkFlashWorkerThread(false);
                    }
                }
                finally
                {
                    try
                    {
                        busHold?.Dispose();
                    }
                    finally
                    {
                        ConnectionService.Instance.ResumeLinkWatchdog();
                    }
                }
            });
        }
        catch (Exception ex)
        {
            return (false, "Flash failed: " + ex.Message);
        }
        finally
        {
            ConnectionService.Instance.IsExclusiveLocked = false;
        }

        // runError is checked after the lock is released. A return inside the lambda only ends the
        // worker, so the reason has to travel out through this variable.
        if (runError != null)
            return (false, runError);
        return ok
            ? (true, "Genuine factory software restored (" + flashCount + " block(s), incl. CBOOT).")
            : (false, "Flash failed -- see the activity log above.");
    }

    /// <summary>
    /// Picks the help text for a cable link problem. NoGateway and the default case share the
    /// ignition-cycle steps and the gateway note. NoAddress and NoEcuKnownTarget each carry their
    /// own short steps.
    /// </summary>
    static string CableHelpText(CableLinkProblem problem)
    {
        string cycleSteps = "1.  Turn the ignition OFF and wait 10 seconds.\n2.  Unplug the Ethernet cable from the OBD port, then push it back in firmly.\n3.  Turn the ignition ON (engine off). Wait about 30 seconds.\n4.  Press Try again.";
        string gatewayNote = "\n\nThe car's gateway sometimes needs this unplug / ignition cycle before it will answer. If it still fails, try a second time, and check that the other end of the cable is fully in your Mac or phone's Ethernet adapter. Keep the battery supported (charger on) while you do this.";
        switch (problem)
        {
            case CableLinkProblem.NoAddress:
                return "Your Ethernet adapter can see the car, but it has not been given a network address yet, so the app can't talk to it.\n\nWait about 15 seconds and press Try again. If it keeps happening, unplug the adapter, plug it back in, and try once more.";
            case CableLinkProblem.NoGateway:
                return "The cable is connected, but the car's gateway did not answer.\n\n" + cycleSteps + gatewayNote;
            case CableLinkProblem.NoEcuKnownTarget:
                return "The app connected to the car's network -- the gateway is there -- but the engine control unit itself did not answer. This almost always means the ignition is off.\n\n1.  Turn the ignition ON (engine off).\n2.  Wait about 10 seconds.\n3.  Press Try again.";
            default:
                return "The app can't see the car through the Ethernet cable. The car has not switched its Ethernet on, so there is no link.\n\n" + cycleSteps + gatewayNote;
        }
    }

    /// <summary>
    /// An empty ticket means nothing was reserved. An incomplete flash releases the ticket, and a
    /// failed or throwing release is only mentioned, because the message says the reservation
    /// lapses by itself. A completed flash commits the ticket.
    /// </summary>
    async Task ResolveChargeTicketAsync(string ticket, bool completed)
    {
        if (string.IsNullOrEmpty(ticket))
            return;

        if (!completed)
        {
            bool released;
            try
            {
                released = await Task.Run(() => LicenseClient.FetchFlashfileRelease(ticket));
            }
            catch
            {
                released = false;
            }
            Post("[Flash] No credit was used: the flash did not complete." + (released ? "" : " (The server could not be told; the reservation lapses by itself.)"));
            return;
        }
        await CommitTicketAsync(ticket);
    }

    /// <summary>
    /// The commit result splits three ways. Success removes the ticket from the pending list. A 4xx
    /// code means the server refused it, so the ticket is dropped and reported as an error. Any
    /// other failure, such as 503, or an exception, queues the ticket for FlushPendingAsync.
    /// </summary>
    async Task CommitTicketAsync(string ticket)
    {
        bool committed;
        try
        {
            committed = await Task.Run(() => LicenseClient.FetchFlashfileCommit(ticket));
        }
        catch
        {
            committed = false;
        }
        if (committed)
        {
            RemovePending(PendingCommitsKey, ticket);
            PostGood("[Flash] The flash completed: " + LicenseClient.LastCommitSummary);
            return;
        }

        int code = LicenseClient.LastFlashfileHttpCode;
        if (code >= 400 && code < 500)
        {
            RemovePending(PendingCommitsKey, ticket);
            PostError("[Flash] The credit for the completed flash could not be recorded: " + LicenseClient.LastFlashfileError);
            return;
        }
        AddPending(PendingCommitsKey, ticket);
        Post("[Flash] The flash completed, but the server could not be reached to record the credit (" + LicenseClient.LastFlashfileError + "). It will be sent the next time this screen connects.");
    }

    /// <summary>
    /// VinUnlocked is cleared locally before any check, even when the VIN is unusable or the server
    /// cannot be reached. The server response is split like a commit, except that a 4xx result is
    /// reported and not queued.
    /// </summary>
    async Task MarkVinLockedAfterRestoreAsync()
    {
        string vin = _lastVin;
        VinUnlocked = false;
        if (!EcuIdentity.IsPlausibleVin(vin))
        {
            Post("[Back to Stock] Note: no usable VIN was read from the car, so the server could not be told that it is locked again.");
            return;
        }

        bool cleared;
        try
        {
            cleared = await Task.Run(() => LicenseClient.FetchVinUnlockClear(vin));
        }
        catch
        {
            cleared = false;
        }
        if (cleared)
        {
            RemovePending(PendingRelocksKey, vin);
            Post("[Back to Stock] Recorded on the server that " + vin + " is locked again: the next flash to it will run the unlock.");
            return;
        }

        int code = LicenseClient.LastFlashfileHttpCode;
        if (code >= 400 && code < 500)
        {
            PostError("[Back to Stock] The server did not accept that " + vin + " is locked again: " + LicenseClient.LastFlashfileError);
            return;
        }
        AddPending(PendingRelocksKey, vin);
        PostError("[Back to Stock] Could not tell the server that " + vin + " is locked again (" + LicenseClient.LastFlashfileError + "). It will be sent the next time this screen connects.");
    }

    /// <summary>
    /// Retries commits first, then relocks, each over a snapshot read from settings, so changes
    /// made inside the loop do not disturb the iteration. Commits older than PendingCommitMaxAge
    /// are dropped without being sent. Relocks have no age limit: they are removed on success or on
    /// a 4xx code and kept otherwise.
    /// </summary>
    async Task FlushPendingAsync()
    {
        foreach (var (ticket, added) in ReadPending(PendingCommitsKey))
        {
            if (DateTime.UtcNow - added > PendingCommitMaxAge)
                RemovePending(PendingCommitsKey, ticket);
            else
                await CommitTicketAsync(ticket);
        }

        foreach (var (vin, _) in ReadPending(PendingRelocksKey))
        {
            bool cleared;
            try
            {
                cleared = await Task.Run(() => LicenseClient.FetchVinUnlockClear(vin));
            }
            catch
            {
                cleared = false;
            }
            if (cleared || (LicenseClient.LastFlashfileHttpCode >= 400 && LicenseClient.LastFlashfileHttpCode < 500))
                RemovePending(PendingRelocksKey, vin);
            if (cleared)
                Post("[Flash] Recorded on the server that " + vin + " is locked again (from an earlier Back to Stock).");
        }
    }

    /// <summary>
    /// The stored format is entries joined by ';', each entry being the value, ':', and Unix
    /// seconds. For example "T1:60;T2:x" yields only T1, added 60 seconds after the epoch. The
    /// split uses the last colon, so a value that contains colons survives. Entries with an empty
    /// value or a bad number are skipped, and a settings read error yields an empty list.
    /// </summary>
    static List<(string Value, DateTime Added)> ReadPending(string key)
    {
        var items = new List<(string Value, DateTime Added)>();
        string raw;
        try
        {
            raw = AppSettings.GetString(key, "") ?? "";
        }
        catch
        {
            raw = "";
        }
        foreach (string entry in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int sep = entry.LastIndexOf(':');
            if (sep > 0 && long.TryParse(entry.Substring(sep + 1), out long seconds))
                items.Add((entry.Substring(0, sep), DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime));
        }
        return items;
    }

    /// <summary>
    /// Write errors are swallowed, so a failure to save pending entries never interrupts the flash
    /// paths; the change is simply not stored.
    /// </summary>
    static void WritePending(string key, IEnumerable<(string Value, DateTime Added)> items)
    {
        try
        {
            AppSettings.SetString(key, string.Join(";", items.Select(x => x.Value + ":" + new DateTimeOffset(x.Added, TimeSpan.Zero).ToUnixTimeSeconds())));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A duplicate value is ignored and keeps its original timestamp. The list is capped at the
    /// newest 20: with 20 stored plus one new entry, Skip(1) drops the oldest.
    /// </summary>
    static void AddPending(string key, string value)
    {
        var items = ReadPending(key);
        if (items.Any(x => x.Value == value))
            return;
        items.Add((value, DateTime.UtcNow));
        WritePending(key, items.Skip(Math.Max(0, items.Count - 20)));
    }

    /// <summary>
    /// The settings are rewritten only when at least one entry was actually removed.
    /// </summary>
    static void RemovePending(string key, string value)
    {
        var items = ReadPending(key);
        if (items.RemoveAll(x => x.Value == value) > 0)
            WritePending(key, items);
    }

    public ObservableCollection<LogEntry> Log => AppLogService.Instance.Log;

    /// <summary>
    /// Levels 0 and 1 go to the verbose log and 5 or more to the archive log. Every other level,
    /// including 2 to 4 and negative values, goes to the normal activity log.
    /// </summary>
    static void PostFlashLog(string line, int level)
    {
        if (level == 0 || level == 1)
        {
            AppLogService.Instance.PostVerbose(line);
            return;
        }
        if (level >= 5)
        {
            AppLogService.Instance.PostArchive(line);
            return;
        }
        AppLogService.Instance.Post(line);
    }

    /// <summary>
    /// Wraps the progress-based logger so that each flash log line is also posted to the app log at
    /// its level.
    /// </summary>
    static Action<string, int> FlashLogAndStatus(IProgress<string> progress)
    {
        Action<string, int> status = ProgressFlashLog(progress);
        return (line, level) =>
        {
            PostFlashLog(line, level);
            status(line, level);
        };
    }

    /// <summary>
    /// The family strings are compared exactly, so a different case does not count as a gearbox
    /// family.
    /// </summary>
    static bool IsGearboxFamily(string family) => family == "al552" || family == "egs" || family == "dsg";

    (string, string) ModuleIdentFor(string family)
    {
        // A disconnected client yields blanks. On BMW, gearbox families always yield blanks and
        // other families the engine identity. Elsewhere, gearbox families use the cached gearbox
        // fields.
        if (!IsConnected)
            return ("", "");
        if (AppPlatform.IsBmw)
            return IsGearboxFamily(family) ? ("", "") : (_engPart, _engSw);
        return IsGearboxFamily(family) ? (_gbxPart, _gbxSw) : (_engPart, _engSw);
    }

    (string, string, bool) ReadGearboxIdentity(LogPatchClient client)
    {
        // Returns (part, software, replied). A leased bus means another user holds it, so no read
        // is attempted and blanks come back.
        if (client == null)
            return ("", "", false);
        if (client.IsBusLeased)
            return ("", "", false);

        if (client.DoIpActive)
        {
            // The current DoIP target is saved and restored in the finally unless it was 0. Errors
            // while restoring are swallowed so the read result still returns.
            ushort previousTarget = client.DoIpTarget;
            try
            {
                client.SetDoIpTarget(0x4077);
                string part = EcuIdentity.ReadDid(client, 0xF187);
                // The software DID is read only if the part DID produced a cached reply, so a
                // silent module gets only one request.
                bool replied = client.TryGetCachedIdentity(0xF187, out _);
                string sw = replied ? EcuIdentity.ReadDid(client, 0xF189) : "";
                return (part, sw, replied);
            }
            catch
            {
                return ("", "", false);
            }
            finally
            {
                try
                {
                    if (previousTarget != 0)
                        client.SetDoIpTarget(previousTarget);
                }
                catch
                {
                }
            }
        }

        if (!client.IsCan)
            return ("", "", false);

        string canPart = "";
        string canSw = "";
        bool canReplied = false;
        try
        {
            // On CAN the reads run through RunOnCanModule with fixed request and response IDs. If
            // it reports that it did not run, blanks are returned and the captured locals are
            // ignored.
            bool ran = client.RunOnCanModule(0x7E1u, 0x7E9u, false, () =>
            {
                canPart = EcuIdentity.ReadDid(client, 0xF187);
                canReplied = client.TryGetCachedIdentity(0xF187, out _);
                if (canReplied)
                    canSw = EcuIdentity.ReadDid(client, 0xF189);
            });
            return ran ? (canPart, canSw, canReplied) : ("", "", false);
        }
        catch
        {
            return ("", "", false);
        }
    }

    /// <summary>
    /// The update is offered only when it is needed, the screen is idle and a connection is open.
    /// </summary>
    bool CanUpdateMg1 => Mg1NeedsUpdate && !IsBusy && !IsFlashing && IsConnected;

    /// <summary>
    /// The generated command uses CanUpdateMg1 as its CanExecute and always targets
    /// Mg1UpdateTargetSw.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateMg1))]
    Task UpdateMg1SoftwareAsync() => UpdateMg1SoftwareToAsync(Mg1UpdateTargetSw);

    /// <summary>
    /// Checks that the target is non-empty, the engine part is one of the listed bases (ignoring
    /// case), the current software is known and differs from the target, and the server has a
    /// matching stock file. Only then does it run the MG1 restore with the update flag and both
    /// versions.
    /// </summary>
    async Task UpdateMg1SoftwareToAsync(string targetSw)
    {
        if (string.IsNullOrEmpty(targetSw))
            return;

        bool supportedPart = false;
        foreach (string basePart in Mg1Cs002Odx.SparePartBases)
        {
            if (string.Equals(_engPart, basePart, StringComparison.OrdinalIgnoreCase))
            {
                supportedPart = true;
                break;
            }
        }
        if (!supportedPart || string.IsNullOrEmpty(_engSw))
        {
            StatusText = "Software update: this car's ECU identity has not been read, or is not a supported MG1CS002 part -- press Connect first.";
            return;
        }
        if (string.Equals(_engSw, targetSw, StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "The car already runs software " + targetSw + ".";
            return;
        }

        StatusText = "Checking the factory software " + targetSw + " is available...";
        var match = await MatchMg1StockFrfAsync(_engPart, targetSw);
        if (!match.Item1)
        {
            StatusText = "The software update to " + targetSw + " is not available: " + match.Item2;
            PostError("[Software update] " + StatusText);
            return;
        }
        await BackToStockMg1Async(true, _engSw, targetSw);
    }

    /// <summary>
    /// Reads identities when the tab is shown, only on VAG and only if _gbxRead is not set, the
    /// screen is idle, and the bus is free over DoIP or CAN. Errors are swallowed because this is a
    /// background refresh.
    /// </summary>
    public async Task OnTabShownAsync()
    {
        try
        {
            if (!IsConnected || IsBusy || IsFlashing || _gbxRead || !AppPlatform.IsVag)
                return;
            LogPatchClient client = ConnectionService.Instance.Client;
            if (client == null || client.IsBusLeased || (!client.DoIpActive && !client.IsCan))
                return;
            await DoConnectAsync(false, true);
        }
        catch
        {
        }
    }

    bool CanRequest => CanRequestFile && !IsBusy && !IsFlashing;

    /// <summary>
    /// Each label is padded to 12 columns and blank values are skipped; TrimEnd removes the last
    /// newline. If Odx is blank but OdxVersion is "2", the line is " 2", which is not blank, so it
    /// prints as "ODX         2".
    /// </summary>
    static string BuildEcuInfo(EcuIdentity.Identity id)
    {
        var sb = new StringBuilder();
        void Line(string label, string v)
        {
            if (!string.IsNullOrWhiteSpace(v))
                sb.Append(label.PadRight(12)).Append(v.Trim()).Append('\n');
        }
        Line("ECU", id.Name);
        Line("Part no.", id.Part);
        Line("Software", id.SwVersion);
        Line("Hardware", id.HwNumber);
        Line("ODX", id.Odx + (string.IsNullOrWhiteSpace(id.OdxVersion) ? "" : " " + id.OdxVersion));
        Line("VIN", id.Vin);
        Line("Serial", id.Serial);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Blank fields are skipped and the rest joined with dot separators. A name "N" plus software
    /// "1" gives "N  ·  SW 1".
    /// </summary>
    static string BuildEcuSummary(EcuIdentity.Identity id)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(id.Name))
            parts.Add(id.Name.Trim());
        if (!string.IsNullOrWhiteSpace(id.Part))
            parts.Add(id.Part.Trim());
        if (!string.IsNullOrWhiteSpace(id.SwVersion))
            parts.Add("SW " + id.SwVersion.Trim());
        if (!string.IsNullOrWhiteSpace(id.HwNumber))
            parts.Add("HW " + id.HwNumber.Trim());
        return string.Join("  ·  ", parts);
    }

    public bool IsConnected => ConnectionService.Instance.IsConnected;

    /// <summary>
    /// A null hint means nothing blocks a flash.
    /// </summary>
    public string? FlashHint
    {
        get
        {
            if (!IsConnected)
                return "Connect first";
            return SelectedFile != null ? null : "Choose a file to flash";
        }
    }

    /// <summary>
    /// These two differ only in SkipUnlock. Both are false for families other than simos18, when
    /// the VIN is already unlocked, or when the dev bypass is active.
    /// </summary>
    public bool WillFullUnlock =>
        SelectedFile != null && SelectedFile.Family == "simos18" && !VinUnlocked && !SelectedFile.SkipUnlock && !LicenseClient.DevBypassActive;

    public bool VendorSkipsUnlock =>
        SelectedFile != null && SelectedFile.Family == "simos18" && SelectedFile.SkipUnlock && !VinUnlocked && !LicenseClient.DevBypassActive;

    /// <summary>
    /// A failure or exception is reported only as a progress line and never stops the caller.
    /// </summary>
    async Task MarkVinUnlockedAfterVendorSkipAsync(IProgress<string> progress)
    {
        bool marked;
        try
        {
            marked = await Task.Run(() => LicenseClient.FetchVinUnlockMark(_lastVin));
        }
        catch
        {
            marked = false;
        }
        if (!marked)
            progress.Report("Note: could not record this car as unlocked on the server (" + LicenseClient.LastFlashfileError + "). A later flash may need the vendor's override again.");
    }
}
