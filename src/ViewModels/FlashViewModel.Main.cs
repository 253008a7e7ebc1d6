/*
 * FlashViewModel's own state and the steps its flash and Back to Stock runs call: connect and read
 * the car's identity, list the vendor's files and prices for it, request a file, fetch and decrypt
 * a served file, the battery gate, the customisation offer, the failed-flash alert, the
 * phase/progress/ETA display, the served-file retention, the stock file lookup and the family
 * handlers that write an image with FlashSequence. Only the simos18 family has a handler; the
 * others refuse with the flash's own "no flashing is wired up" message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using RamLogger;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>One file the vendor offers for this car.</summary>
public sealed class FlashFileRow
{
    public string Id { get; init; } = "";
    public string FileName { get; init; } = "";
    public string? Family { get; init; }
    public string UpdateText { get; init; } = "";
    public string RequiresSw { get; init; } = "";
    public bool SkipUnlock { get; init; }
}

public sealed partial class FlashViewModel
{
    /// <summary>Settings keys of the commits and relocks still to be sent, and how long a commit may wait.</summary>
    const string PendingCommitsKey = "flash.pendingCommits";
    const string PendingRelocksKey = "flash.pendingRelocks";
    static readonly TimeSpan PendingCommitMaxAge = TimeSpan.FromDays(7);

    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(FlashCommand))]
    [NotifyPropertyChangedFor(nameof(FlashHint), nameof(WillFullUnlock), nameof(VendorSkipsUnlock), nameof(HasCustomisations))]
    private FlashFileRow? _selectedFile;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIndeterminate))] private bool _isFlashing;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsIndeterminate))] private int _progressPct;
    [ObservableProperty] private string _etaText = "";
    [ObservableProperty] private string _flashPhaseText = "";
    [ObservableProperty] private string _flashStatusText = "";
    [ObservableProperty] private bool _flashStatusIsError;
    [ObservableProperty] private bool _flashStatusIsDone;
    [ObservableProperty] private bool _isAwaitingCustomise;
    [ObservableProperty] private string _lastCustomisationSummary = "";
    /// <summary>The warning shown after a flash that failed once writing had started; empty when none.</summary>
    [ObservableProperty] private string _flashFailedAlert = "";

    /// <summary>Set by the view: a confirm dialog (title, message, OK text) answering true for OK.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmHook { get; set; }
    /// <summary>Set by the view (FlashCustomisationsHook): the customisation dialog; null skips customisation.</summary>
    public Func<FlashCustomisationsOffer, Task<FlashCustomisationsOutcome>>? CustomiseHook { get; set; }

    /// <summary>The vendor's files for this car, listed after each connect.</summary>
    public ObservableCollection<FlashFileRow> BuildChoices { get; } = [];
    // The vendor's prices and notes for this car, from the same list.
    [ObservableProperty] private string _credits = "";
    [ObservableProperty] private int _flashCost;
    [ObservableProperty] private int _vinCost;
    [ObservableProperty] private bool _vinAlreadyUsed;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(WillFullUnlock), nameof(VendorSkipsUnlock))] private bool _vinUnlocked;
    [ObservableProperty] private string _vendorHint = "";
    /// <summary>True while the vendor's server is asked something.</summary>
    [ObservableProperty] private bool _isServerDialogOpen;
    /// <summary>A connect the cable or gateway stopped: the steps to take, and Continue to try again.</summary>
    [ObservableProperty] private bool _needsReconnect;
    [ObservableProperty] private string _reconnectHelpText = "";
    /// <summary>The engine's identity: one line, and every field for the tooltip.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasEcuInfo), nameof(CarSubtitle))] private string _ecuInfoText = "";
    [ObservableProperty] private string _ecuInfoTooltip = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowCarBanner))] private string _carName = "";
    /// <summary>The MG1 customisation chosen for the next MG1 flash (catalyst heating 0 leave/1 on/2 off, sound table).</summary>
    [ObservableProperty] private int _mg1CatChoice;
    [ObservableProperty] private string _customisationsSummary = "";
    public bool HasEcuInfo => EcuInfoText.Length > 0;
    public bool ShowCarBanner => CarName.Length > 0;
    public string CarSubtitle => EcuInfoText;
    public bool IsIndeterminate => IsFlashing && ProgressPct == 0;
    public bool HasCustomisations => SelectedFile?.Family == "mg1";
    public bool Mg1NeedsUpdate { get; set; }
    public string Mg1UpdateTargetSw { get; set; } = "";

    string _engPart = "", _engSw = "", _gbxPart = "", _gbxSw = "", _lastVin = "";
    bool _gbxRead, _wireStarted;
    string? _backToStockFileId;
    object? _backToStockMg1Frf;
    CustomisationResult? _customisedForHandler;
    readonly ServedFileRetention _retention = new();
    readonly Stopwatch _etaClock = new();

    bool CanFlash => SelectedFile != null && !IsBusy && !IsFlashing;
    bool CanConnect => !IsBusy && !IsFlashing;
    public bool CanRequestFile => IsConnected && EcuIdentity.IsPlausibleVin(_lastVin);

    static void RunOnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    public Task ConnectAsync() => DoConnectAsync(true, false);

    /// <summary>Opens the link if asked and needed, then reads the engine and gearbox identity and
    /// sends any pending commits/relocks. Quiet runs leave StatusText alone.</summary>
    async Task DoConnectAsync(bool open, bool quiet)
    {
        var svc = ConnectionService.Instance;
        try
        {
            if (!svc.IsConnected)
            {
                if (!open || !svc.CanConnectWithLastSettings) return;
                if (!quiet) StatusText = "Connecting...";
                await Task.Run(() => svc.ConnectWithLastSettings());
            }
            var client = svc.Client;
            if (client == null) return;
            var id = await Task.Run(() => EcuIdentity.ReadFull(client, AppPlatform.IsBmw));
            _engPart = id.Part ?? ""; _engSw = id.SwVersion ?? ""; _lastVin = id.Vin ?? "";
            _retention.OnVin(_lastVin);
            (_gbxPart, _gbxSw, _) = await Task.Run(() => ReadGearboxIdentity(client));
            _gbxRead = true;
            EcuInfoText = BuildEcuSummary(id);
            EcuInfoTooltip = BuildEcuInfo(id);
            CarName = _lastVin.Length > 0 ? "VIN " + _lastVin : "";
            if (!quiet) StatusText = "Connected successfully" + (_lastVin.Length > 0 ? " -- VIN " + _lastVin : "") + ".";
            await FlushPendingAsync();
            await LoadFilesAsync();
        }
        catch (Exception ex)
        {
            if (!quiet) StatusText = "Connect failed: " + ex.Message;
            if (!quiet && ex is CableLinkException cable)
            {
                ReconnectHelpText = CableHelpText(cable.Problem);
                NeedsReconnect = true;
            }
        }
        finally
        {
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(FlashHint));
            OnPropertyChanged(nameof(CanRequestFile));
            RequestFileCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    Task ContinueAfterReconnectAsync()
    {
        NeedsReconnect = false;
        return ConnectAsync();
    }

    sealed record VendorList(List<FlashFileRow>? Files, string Credits = "", int FlashCost = 0, int VinCost = 0,
        bool VinUsed = false, bool VinUnlocked = false, string Hint = "");

    /// <summary>Lists the vendor's files and prices for the connected car (/api/flashfile/list).</summary>
    async Task LoadFilesAsync()
    {
        var answer = await OnServerAsync(() => LicenseClient.FetchFlashfileList(_lastVin, _engPart, _engSw));
        BuildChoices.Clear();
        if (answer?.Deserialize<VendorList>(JsonSerializerOptions.Web) is not { } list)
        {
            Post("[Flash] The vendor's files for this car could not be listed: " + LicenseClient.LastFlashfileError);
            return;
        }
        foreach (var f in list.Files ?? []) BuildChoices.Add(f);
        _retention.OnListLoaded(BuildChoices.Select(f => f.Id), _lastVin);
        (Credits, FlashCost, VinCost, VinAlreadyUsed, VinUnlocked, VendorHint) =
            (list.Credits, list.FlashCost, list.VinCost, list.VinUsed, list.VinUnlocked, list.Hint);
    }

    /// <summary>Tells the vendor which file this car needs, after showing exactly what is sent.</summary>
    [RelayCommand(CanExecute = nameof(CanRequest))]
    async Task RequestFileAsync()
    {
        string sent = "VIN " + _lastVin + "\nEngine part " + _engPart + (_engSw.Length > 0 ? ", software " + _engSw : "");
        if (ConfirmHook is { } confirm && !await confirm("Request a file for this car", "This is sent to your vendor:\n\n" + sent, "Send"))
            return;
        StatusText = await OnServerAsync(() => LicenseClient.FetchFlashfileRequest(_lastVin, _engPart, _engSw))
            ? "Your vendor has the request for this car."
            : "The request could not be sent: " + LicenseClient.LastFlashfileError;
    }

    /// <summary>Runs a server call off the UI thread while the server wait shows.</summary>
    async Task<T> OnServerAsync<T>(Func<T> call)
    {
        IsServerDialogOpen = true;
        try { return await Task.Run(call); }
        finally { IsServerDialogOpen = false; }
    }

    /// <summary>Shows the MG1 customisation the person chose in the MG1 window; the catalyst choice reopens the window with it.</summary>
    public void SetMg1Customisation(int cat, Mg1SoundTuning.Spec? sound)
    {
        Mg1CatChoice = cat;
        CustomisationsSummary = string.Join(", ", new[] { cat == 1 ? "catalyst heating on" : cat == 2 ? "catalyst heating off" : "",
            sound != null ? "pops-and-crackles table changed" : "" }.Where(x => x.Length > 0));
    }

    /// <summary>Fetches the chosen file for this car and opens it; null with StatusText set when it can't.</summary>
    async Task<byte[]?> FetchAndDecryptAsync(FlashFileRow chosen)
    {
        StatusText = "Fetching " + chosen.FileName + "...";
        byte[]? fetched;
        try { fetched = await OnServerAsync(() => LicenseClient.FetchFlashfileFetch(chosen.Id, _lastVin, _engSw, false)); }
        catch (Exception ex) { fetched = null; StatusText = "Could not get the file: " + ex.Message; return null; }
        if (fetched == null)
        {
            StatusText = "Could not get the file: " + (LicenseClient.LastFlashfileError.Length > 0 ? LicenseClient.LastFlashfileError : "the server returned no data");
            return null;
        }
        if (chosen.Id.StartsWith("local:", StringComparison.Ordinal)) return fetched;
        byte[]? wrapped = LicenseClient.LastFlashfileWrappedFek;
        byte[]? kek = LicenseClient.DeriveFlashfileUnwrapKek(_lastVin, chosen.Id);
        if (wrapped == null || kek == null)
        {
            StatusText = "The file could not be opened (missing encryption key material).";
            return null;
        }
        try { return FlashfileCrypto.DecryptWithKey(fetched, FlashfileCrypto.DecryptWithKey(wrapped, kek)); }
        catch (Exception ex) { StatusText = "The file could not be opened (" + ex.Message + ")."; return null; }
    }

    /// <summary>Below 12 V the person must confirm; an unread voltage does not stop the flash.</summary>
    async Task<bool> BatteryOkAsync(Func<string, string, string, Task<bool>>? confirm)
    {
        var client = ConnectionService.Instance.Client;
        double? volts = client == null ? null : await Task.Run(() => client.ReadBatteryVolts());
        if (volts is not { } v || v >= 12.0) return true;
        return confirm != null && await confirm("Low battery",
            "The battery reads " + v.ToString("0.0") + " V. A flash needs a steady supply: put a charger on the car first.", "Flash anyway");
    }

    bool FailedAfterWritingStarted(bool ok, string message) => !ok && _wireStarted;

    void ClearFlashFailedAlert() => FlashFailedAlert = "";

    async Task RaiseFlashFailedAlertAsync(Func<string, string, string, Task<bool>>? confirm, string message, bool backToStock = false)
    {
        FlashFailedAlert = message + (backToStock
            ? " -- run Back to Stock again straight away, with the ignition on."
            : " -- re-flash the original file straight away, with the ignition on.");
        if (confirm == null) return;
        try { await confirm("Flash failed after writing started", FlashFailedAlert, "OK"); }
        catch { }
    }

    /// <summary>Called from the flash worker: a wire phase means the ECU is being written.</summary>
    void NoteFlashPhase(string phase)
    {
        if (!ServedFileRetention.IsWirePhase(phase)) return;
        if (!_wireStarted) _etaClock.Restart();
        _wireStarted = true;
        _retention.NoteStatusPhase(phase);
    }

    static string BuildPhaseLabel(FlashStatus s) => s.Block.Length > 0 ? s.Phase + " -- " + s.Block : s.Phase;

    /// <summary>Estimates the time left from the write rate so far; keeps the last text between blocks.</summary>
    string UpdateEta(FlashStatus s, string etaText)
    {
        if (s.Phase != "write" || s.BytesDone <= 0 || s.BytesTotal <= s.BytesDone) return etaText;
        double left = _etaClock.Elapsed.TotalSeconds * (s.BytesTotal - s.BytesDone) / s.BytesDone;
        return "about " + TimeSpan.FromSeconds(Math.Ceiling(left)).ToString(@"m\:ss") + " left";
    }

    /// <summary>Only log levels 2 to 4 reach the on-screen progress line.</summary>
    static Action<string, int> ProgressFlashLog(IProgress<string> progress) => (line, level) =>
    {
        if (level >= 2 && level < 5) progress.Report(line);
    };

    /// <summary>Keeps the decrypted file for a retry when asked and writing never began; otherwise drops it.</summary>
    void SettleServedPlaintext(FlashFileRow chosen, string lastVin, byte[]? decrypted, byte[] image, bool retainOnFailure, bool flashSucceeded)
    {
        if (retainOnFailure && !flashSucceeded && !_wireStarted && decrypted != null)
            _retention.Set(chosen.Id, lastVin, decrypted);
        else
            _retention.Clear(flashSucceeded ? "flashed" : "not retained");
    }

    sealed record CustomiseStep(bool Proceed, byte[] Image, CustomisationResult? Result, string StopMessage);

    /// <summary>Offers the customisation dialog for a supported build: Apply customises and verifies the image
    /// (a refusal stops the flash), as supplied keeps the file, Cancel stops. With no dialog wired, or a build
    /// no profile knows, the file goes as supplied.</summary>
    async Task<CustomiseStep> RunCustomiseStepAsync(FlashFileRow chosen, byte[] image, bool offeredCustomise)
    {
        var hook = CustomiseHook;
        if (hook == null) return new(true, image, null, "");
        var match = ServedFileCustomise.Probe(image, out var why);
        if (match == null)
        {
            Post("[Flash] No customisation is offered for " + chosen.FileName + ": " + why + ".");
            return new(true, image, null, "");
        }
        IsAwaitingCustomise = true;
        FlashCustomisationsOutcome outcome;
        try { outcome = await hook(new FlashCustomisationsOffer(image, match, FlashCustomisationsMode.ServedFile, chosen.FileName)); }
        finally { IsAwaitingCustomise = false; }
        if (outcome.Choice == FlashCustomisationsChoice.Cancel)
            return new(false, image, null, "Flash cancelled at the customisation screen; nothing was written. Turn the ignition OFF now.");
        if (outcome.Choice == FlashCustomisationsChoice.FlashAsSupplied) return new(true, image, null, "");
        var done = await Task.Run(() => ServedFileCustomise.ApplyAndVerify(image, match, outcome.Request));
        if (done.Ok) return new(true, done.Result.Image, done.Result, "");
        PostError("[Flash] " + chosen.FileName + " -- customisation refused: " + done.LogDetail);
        return new(false, image, null, done.UserMessage + " Turn the ignition OFF now.");
    }

    /// <summary>Aims the DoIP gateway at the gearbox for gearbox families, else at the engine.</summary>
    void AimDoIpModuleForFamily(string fam)
    {
        var client = ConnectionService.Instance.Client;
        if (client?.DoIpActive == true)
            client.SetDoIpTarget(IsGearboxFamily(fam) ? (ushort)0x4077 : ConnectionService.Instance.DoIpTarget);
    }

    /// <summary>The VIN must be readable for any family that can be flashed, or when the VIN is charged.</summary>
    static bool VinRequiredBeforeFlash(string fam, int vinCost) => FamilyHandlers.ContainsKey(fam) || vinCost > 0;

    /// <summary>Asks the vendor's server for the genuine stock file of the connected engine part; BackToStockAsync
    /// then fetches it through the server, which bills it like any served file.</summary>
    public async Task<(bool ok, string info)> FindStockFrfAsync()
    {
        _backToStockFileId = null;
        if (_engPart.Length == 0)
            return (false, "The ECU's part number has not been read -- press Connect first.");
        var answer = await OnServerAsync(() => LicenseClient.FetchFlashfileStock(_lastVin, _engPart, _engSw));
        if (answer?.Deserialize<FlashFileRow>(JsonSerializerOptions.Web) is not { Id.Length: > 0 } stock)
            return (false, "No genuine stock file was found for part " + _engPart + ": " + LicenseClient.LastFlashfileError);
        _backToStockFileId = stock.Id;
        return (true, "Part " + _engPart + (_engSw.Length > 0 ? ", software " + _engSw : "") + "\nFile " + stock.FileName);
    }

    Task<(bool, string)> MatchMg1StockFrfAsync(string engPart, string targetSw) =>
        Task.FromResult((false, "no MG1 stock file is held for part " + engPart + "."));

    Task BackToStockMg1Async(bool update, string fromSw, string toSw)
    {
        StatusText = "The MG1 restore and update are not part of this build.";
        return Task.CompletedTask;
    }

    /// <summary>Family → the handler that writes a plain image; a family missing here refuses.</summary>
    static readonly Dictionary<string, Func<byte[], IProgress<string>, Action<FlashStatus>, Task<(bool ok, string message)>>> FamilyHandlers = new()
    {
        ["simos18"] = FlashSimos18Async,
    };

    /// <summary>Builds the Simos18 container, selects the ASW and CAL blocks and writes them while holding the bus.</summary>
    static async Task<(bool ok, string message)> FlashSimos18Async(byte[] image, IProgress<string> progress, Action<FlashStatus> status)
    {
        var best = FlashFileDetector.Detect(image).Best;
        if (best == null || best.Family != FlashFamily.Simos18 || !best.CanBuild)
            return (false, "This file is not a Simos18 container that can be flashed.");
        var build = FlashFileDetector.TryBuild(image, best, "flashfile");
        if (!build.Ok || build.Container == null) return (false, build.Error);
        var fc = build.Container;
        var fam = Simos18Codec.FamilyOf(fc);
        foreach (var b in fc.Blocks)
            b.ShouldFlash = Simos18BlockRoles.ShouldFlash(Simos18BlockRoles.RoleOf(fam, b), aswAndCal: true);
        var client = ConnectionService.Instance.Client;
        if (client == null) return (false, "Not connected.");
        ConnectionService.Instance.IsExclusiveLocked = true;
        try
        {
            bool ok = await Task.Run(() =>
            {
                using var hold = client.HoldBus("flash: " + fc.FileName, 3000);
                client.MarkFlashWorkerThread(true);
                try { return FlashSequence.Run(client, fc, 0x11, true, false, FlashLogAndStatus(progress), status, () => false, false, null, 0, false, true, false); }
                finally { client.MarkFlashWorkerThread(false); }
            });
            return ok ? (true, "Flash written and verified.") : (false, "Flash failed -- see the activity log above.");
        }
        finally { ConnectionService.Instance.IsExclusiveLocked = false; }
    }
}
