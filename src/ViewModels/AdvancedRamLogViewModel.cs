/*
 * Runs the Advanced RAM Logging page. A .cfg (from the logger pack, from disk, or made in the
 * channel picker) with its master .ecu gives the RAM-address channels; every load first passes the
 * BMW RAM guard, which compares the .ecu's software key with the DME's SVK and asks the operator
 * through ConfirmRamHook when they differ or can't be confirmed. A load made while disconnected,
 * or on another connection, is checked again before logging starts. Logging polls the ticked
 * channels through LogPatchClient.ReadRaw on a worker; values, the CSV rows and the dashboard
 * rows are updated on the UI thread. On a MED9 the RAM route is probed (Med9Route) before a load.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class AdvancedRamLogViewModel : ViewModelBase, ILiveChartSource, IRecordingSource
{
    private const string LiveOwnerName = "Advanced RAM Logging";
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    private readonly MeasCatalog _meas = new();
    private readonly BmwRamGuard _guard = new();
    private readonly RamGuardEnv _env = new();

    /// <summary>The last load as chosen, before the guard, with the file it came from.</summary>
    private List<Variable> _chosen = [];
    private AswFileIdentity? _identity;
    private Dictionary<string, string>? _comm;
    private string _ecuSha = "(no .ecu)";
    private string? _masterPath, _cfgPath;
    /// <summary>The channels the guard let through, and the connection it checked them on.</summary>
    private List<Variable> _vars = [];
    private object? _guardedFor;
    private RamState _ramState;

    private CancellationTokenSource? _pollCts;
    private bool? _lastReadOk;
    private StreamWriter? _csv;
    private Stopwatch? _recordSw;
    private string? _sortKey;
    private bool _sortDesc;

    [ObservableProperty] private string _statusText = "Open a config (a .cfg with its .ecu), then connect.";
    /// <summary>The RAM guard's standing text (unverified or not yet checked channels).</summary>
    [ObservableProperty] private string _warningText = "";
    /// <summary>A folder for generated file names, or a file; empty uses the log folder.</summary>
    [ObservableProperty] private string _csvPath = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning))] private bool _isLogging;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isConnecting;
    /// <summary>Rows written to the current recording.</summary>
    [ObservableProperty] private int _recordedRows;

    /// <summary>The dashboard's names for logging (DashboardWindow binds the Basic Logging page's names).</summary>
    public bool IsRunning => IsLogging;
    public IRelayCommand StartCommand => StartLoggingCommand;
    public IRelayCommand StopCommand => StopLoggingCommand;

    /// <summary>Every loaded channel, in the grid's sort order.</summary>
    public ObservableCollection<Variable> ChannelRows { get; } = [];
    /// <summary>The channels being polled.</summary>
    public ObservableCollection<Variable> DashRows { get; } = [];
    public ObservableCollection<LogEntry> Log => AppLogService.Instance.Log;
    public string LastRecordingPath { get; private set; } = "";
    public string? EcuPartNumber { get; private set; }
    public bool IsConnected => ConnectionService.Instance.IsConnected;

    /// <summary>Offers pack configs after a connect with nothing loaded; set by the view.</summary>
    public Func<string, IReadOnlyList<LoggerPackService.Entry>, Task<LoggerPackService.Entry?>>? PickConfigHook { get; set; }
    /// <summary>Asks the operator what to do with RAM channels the guard could not pass; set by the view.</summary>
    public Func<RamPrompt, Task<RamChoice>>? ConfirmRamHook { get; set; }

    public AdvancedRamLogViewModel()
    {
        ConnectionService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IsConnected)) return;
            OnPropertyChanged(nameof(IsConnected));
            Requery();
        };
        ConnectionService.Instance.LiveOwnerChanged += owner =>
        {
            if (owner != null && owner != LiveOwnerName) RunOnUi(StopLogging);
        };
    }

    // ---------------- Connection ----------------

    private bool CanConnect => !IsConnected && !IsConnecting;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task Connect()
    {
        IsConnecting = true;
        try
        {
            var svc = ConnectionService.Instance;
            await Task.Run(() => svc.ConnectWithLastSettings(null));
            var c = svc.Client!;
            EcuPartNumber = svc.ActiveKwpPreset != null ? svc.KwpIdent?.EcuName : await Task.Run(() => EcuIdentity.ReadDid(c, 0xF187));
            Post(svc.StatusText);
            if (_chosen.Count > 0) await GuardAndLoadAsync();
            else if (PickConfigHook != null && await CfgChoicesAsync() is { Count: > 0 } choices
                     && await PickConfigHook("Configs for this ECU are listed first. Skip to open your own .cfg.", choices) is { } picked)
                await OpenPackEntryAsync(picked);
        }
        catch (Exception ex) { PostError("Connect failed: " + ex.Message); }
        finally { IsConnecting = false; }
    }

    private bool CanDisconnect => IsConnected && !IsConnecting;

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private void Disconnect()
    {
        StopLogging();
        ConnectionService.Instance.Disconnect();
        Post("Disconnected.");
    }

    // ---------------- Configs and channels ----------------

    /// <summary>The logger pack's configs, this ECU's first.</summary>
    public Task<List<LoggerPackService.Entry>> CfgChoicesAsync() => Task.Run(() =>
    {
        var (brand, builtins, focused, fitAware) = LoggerPackService.LabelContext;
        return LoggerPackService.Sectioned(LoggerPackService.All().Where(e => e.Kind == "cfg"), brand, builtins, focused, fitAware);
    });

    public async Task OpenPackEntryAsync(LoggerPackService.Entry entry)
    {
        var path = await Task.Run(() => LoggerPackService.Materialise(entry, Post));
        if (path != null) await OpenCfgAsync(path);
    }

    public void OpenCfgDirect(string path) => _ = OpenCfgAsync(path);

    private async Task OpenCfgAsync(string path)
    {
        var picker = new ChannelPickerViewModel(_meas);
        picker.LoadCfg(path);
        ((ICommand)picker.OkCommand).Execute(null);
        if (picker.Selected.Count == 0) { PostError("Open cfg: " + picker.StatusText); return; }
        await ApplyAsync(picker);
    }

    /// <summary>A picker seeded with the current channels, their .cfg and .ecu.</summary>
    public ChannelPickerViewModel CreatePicker()
    {
        var picker = new ChannelPickerViewModel(_meas);
        picker.SeedFrom(_chosen, _masterPath, _cfgPath);
        return picker;
    }

    public void ApplyPickedChannels(ChannelPickerViewModel picker)
    {
        if (picker.Confirmed && picker.Selected.Count > 0) _ = ApplyAsync(picker);
    }

    private Task ApplyAsync(ChannelPickerViewModel picker)
    {
        _chosen = picker.Selected;
        _identity = picker.ResultIdentity;
        _comm = picker.ResultIdentity != null ? ProfileIo.LastSimosComm : null;
        _ecuSha = picker.ResultEcuSha;
        _masterPath = picker.ResultEcuPath;
        _cfgPath = picker.EditingCfgPath;
        return GuardAndLoadAsync();
    }

    /// <summary>Runs the RAM guard over the chosen channels and loads what it lets through; logs
    /// at once when connected.</summary>
    private async Task GuardAndLoadAsync()
    {
        StopLogging();
        var c = ConnectionService.Instance.Client;
        if (c != null && ConnectionService.Instance.ActiveKwpPreset == KwpPreset.VagMed9Tp20)
            await Task.Run(() => DetectMed9(c));
        var r = await _guard.DecideAsync(_chosen, _identity!, _ecuSha, _env.BmwSession(), _env.Connected(), _env.ClientKey()!,
            _env.LeaseId, async () => await (_env.ReadSvk() ?? Task.FromResult<SvkReading?>(null)) ?? SvkReading.Failed("not read", null),
            ConfirmRamHook!, Post);
        _guardedFor = _env.ClientKey();
        _ramState = r.State;
        WarningText = r.Banner;
        _vars = r.Vars;
        foreach (var v in _vars) v.Log = true;
        RebuildRows();
        StatusText = $"{_vars.Count} channel(s) loaded" + (r.Dropped > 0 ? $", {r.Dropped} RAM channel(s) left out." : ".");
        Requery();
        if (IsConnected && _vars.Count > 0) StartLogging();
    }

    private void DetectMed9(LogPatchClient c)
    {
        uint id1 = 0, id2 = 0;
        bool ids = _comm != null && Hex("ID1", out id1) && Hex("ID2", out id2);
        Med9Route.Detect(c, c.Transact, Med9Route.Auto, ids, id1, id2, PostVerbose, Post, PostGood, PostError);
    }

    private bool Hex(string key, out uint value)
    {
        value = 0;
        return _comm!.TryGetValue(key, out var s) && uint.TryParse(s.Replace("0x", "", StringComparison.OrdinalIgnoreCase),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }

    public void SortByColumn(string key)
    {
        _sortDesc = _sortKey == key && !_sortDesc;
        _sortKey = key;
        RebuildRows();
    }

    private void RebuildRows()
    {
        Func<Variable, IComparable?>? k = _sortKey switch
        {
            "Name" => v => v.Name,
            "Value" => v => v.Cur,
            "Unit" => v => v.Unit,
            "Min" => v => double.TryParse(v.Min, CultureInfo.InvariantCulture, out var d) ? d : double.NegativeInfinity,
            "Max" => v => double.TryParse(v.Max, CultureInfo.InvariantCulture, out var d) ? d : double.NegativeInfinity,
            _ => null,
        };
        var rows = k == null ? _vars : _sortDesc ? _vars.OrderByDescending(k).ToList() : _vars.OrderBy(k).ToList();
        ChannelRows.Clear();
        foreach (var v in rows) ChannelRows.Add(v);
    }

    // ---------------- Logging ----------------

    private bool CanStartLogging => !IsLogging && IsConnected && _vars.Count > 0;

    [RelayCommand(CanExecute = nameof(CanStartLogging))]
    private void StartLogging()
    {
        var c = ConnectionService.Instance.Client;
        if (c == null) return;
        // Channels checked on another connection, or not yet checked, go through the guard first.
        if (!ReferenceEquals(_guardedFor, c)) { _ = GuardAndLoadAsync(); return; }
        if (ConnectionService.Instance.ActiveKwpPreset != KwpPreset.VagMed9Tp20) { c.DidOnly = false; c.HslMode = true; }
        _lastReadOk = null;
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        ConnectionService.Instance.ClaimLive(LiveOwnerName);
        BusPollers.Register(OnBusWanted);
        IsLogging = true;
        StatusText = "Logging.";
        _ = Task.Run(() => PollLoopAsync(c, ct));
    }

    [RelayCommand(CanExecute = nameof(IsLogging))]
    private void StopLogging()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        if (IsRecording) StopRecording();
        BusPollers.Unregister(OnBusWanted);
        ConnectionService.Instance.ReleaseLive(LiveOwnerName);
        if (IsLogging) { IsLogging = false; StatusText = "Stopped."; }
    }

    /// <summary>Another job needs the adapter: stop at once.</summary>
    private void OnBusWanted(string reason, int waitMs)
    {
        _pollCts?.Cancel();
        RunOnUi(() => { if (IsLogging) { Post("Logging stopped: " + reason + " needs the bus."); StopLogging(); } });
    }

    private async Task PollLoopAsync(LogPatchClient c, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ConnectionService.Instance.IsConnected)
            {
                var logged = await Dispatcher.UIThread.InvokeAsync(SyncDashRows);
                List<Variable>? order = null;
                uint[]? raws = null;
                bool ok;
                try { ok = c.ReadRaw(logged, ref order, ref raws, 500); }
                catch (Exception ex) when (LogPatchClient.IsInterfaceGone(ex))
                {
                    ConnectionService.Instance.MarkDisconnected("the link to the car dropped");
                    break;
                }
                if (ok)
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        for (int i = 0; i < order!.Count; i++) order[i].Update(raws![i]);
                        WriteCsvRow(logged);
                    });
                if (ok != _lastReadOk)
                {
                    if (!ok) PostError("No values read" + (c.LastNrc != null ? " -- the ECU refused: " + c.LastNrc : "") + ".");
                    else if (_lastReadOk == false) PostGood("Reading again.");
                    _lastReadOk = ok;
                }
                await Task.Delay(TickInterval, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PostError("Logging stopped: " + ex.Message); }
        if (!ct.IsCancellationRequested) RunOnUi(StopLogging);
    }

    /// <summary>The ticked channels, mirrored into DashRows.</summary>
    private List<Variable> SyncDashRows()
    {
        var logged = _vars.Where(v => v.Log).ToList();
        if (!logged.SequenceEqual(DashRows))
        {
            DashRows.Clear();
            foreach (var v in logged) DashRows.Add(v);
        }
        return logged;
    }

    // ---------------- Recording ----------------

    private bool CanRecord => !IsRecording && IsConnected && _vars.Count > 0;

    /// <summary>Records to CsvPath (a folder gets a generated name); unverified RAM channels are
    /// named in the file name.</summary>
    [RelayCommand(CanExecute = nameof(CanRecord))]
    private void StartRecording()
    {
        string part = new((EcuPartNumber is { Length: > 0 } p ? p.Trim() : "ram").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        string name = part + (_ramState == RamState.AckedUnverified ? "_UNVERIFIED" : "") + DateTime.Now.ToString("_yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv";
        string target = string.IsNullOrWhiteSpace(CsvPath) ? Path.Combine(LogPathService.Load(), name)
            : Directory.Exists(CsvPath) ? Path.Combine(CsvPath, name) : CsvPath;
        // Logging starts first: channels not yet checked on this connection go through the guard,
        // which restarts logging but would end a recording begun before it.
        if (!IsLogging) StartLogging();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            _csv = new StreamWriter(target, append: false) { AutoFlush = true };
            _recordSw = null;
            RecordedRows = 0;
            LastRecordingPath = target;
            IsRecording = true;
            Post("Recording to " + target);
        }
        catch (Exception ex) { PostError("Could not start recording: " + ex.Message); }
    }

    [RelayCommand(CanExecute = nameof(IsRecording))]
    private void StopRecording()
    {
        _csv?.Dispose();
        _csv = null;
        IsRecording = false;
        Post("Recording stopped: " + LastRecordingPath);
        Requery();
    }

    /// <summary>The channels of the recording's header; every row keeps to them.</summary>
    private List<Variable> _csvVars = [];

    /// <summary>One row per good frame; the first row is preceded by the header.</summary>
    private void WriteCsvRow(List<Variable> vars)
    {
        if (_csv == null) return;
        try
        {
            if (_recordSw == null)
            {
                _csvVars = vars;
                _csv.WriteLine("time_ms," + string.Join(",", vars.Select(v => CsvUtil.F((v.Name ?? "") + (string.IsNullOrEmpty(v.Unit) ? "" : " [" + v.Unit + "]")))));
                _recordSw = Stopwatch.StartNew();
            }
            _csv.WriteLine(_recordSw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + ","
                + string.Join(",", _csvVars.Select(v => v.Cur.ToString("G", CultureInfo.InvariantCulture))));
            RecordedRows++;
        }
        catch (Exception ex) { PostError("CSV write failed: " + ex.Message); StopRecording(); }
    }

    private bool CanShareCsv => File.Exists(LastRecordingPath);

    [RelayCommand(CanExecute = nameof(CanShareCsv))]
    private void ShareCsv() =>
        PlatformLauncher.ShareFile(LastRecordingPath, "J2534RamLogger recording — " + Path.GetFileName(LastRecordingPath));

    // ---------------- Plumbing ----------------

    partial void OnIsLoggingChanged(bool value) => Requery();
    partial void OnIsRecordingChanged(bool value) => Requery();
    partial void OnIsConnectingChanged(bool value) => Requery();

    private void Requery()
    {
        foreach (var cmd in new IRelayCommand[] { ConnectCommand, DisconnectCommand, StartLoggingCommand, StopLoggingCommand,
                     StartRecordingCommand, StopRecordingCommand, ShareCsvCommand })
            cmd.NotifyCanExecuteChanged();
    }

    private static void RunOnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }
}
