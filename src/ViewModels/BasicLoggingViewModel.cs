/*
 * Runs a live-logging screen. It connects through ConnectionService, then works out which channels
 * to offer from the ECU's identity: a catalog section, a remembered .cfg, or OBD-II Mode 01 PIDs.
 * It polls the ticked channels on a worker loop, charts them and writes each good frame as a CSV
 * row. Every path that replaces the channel set goes through LoadVars, which stops polling, swaps
 * _vars, moves the Variable PropertyChanged handlers to the new list and rebuilds the series and
 * grid. The worker touches _seriesByVar, Variable values and observable properties only through
 * the UI dispatcher, while CSV rows are written from the worker itself. Start claims live polling
 * under LiveOwnerName and Stop releases it; another owner's claim or a bus request stops this
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Avalonia.ViewModels
{
    public sealed partial class BasicLoggingViewModel : ViewModelBase, ILiveChartSource, IRecordingSource
    {
        /// <summary>
        /// Delay after each poll iteration, not a fixed period; the read's own duration adds to it,
        /// so frames come at most about every 120 ms.
        /// </summary>
        private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(120);

        /// <summary>
        /// Points kept per chart series. At one point per iteration of at least 120 ms, that is at
        /// least 28.8 s of history (240 × 0.12 s).
        /// </summary>
        private const int HistoryCapacity = 240;

        /// <summary>
        /// Series colours, handed out by a channel's position among the logged channels; the ninth
        /// logged channel wraps back to the first entry.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.Parse("#3E9FE0"), Color.Parse("#3ECF7A"), Color.Parse("#E0A93E"), Color.Parse("#E05A5A"),
            Color.Parse("#B37FE0"), Color.Parse("#5FB4EA"), Color.Parse("#E07FBE"), Color.Parse("#9AD14B"),
        };

        [ObservableProperty] private string channelSummary =
            "Connect to auto-resolve this ECU's channels from the built-in catalog.";
        /// <summary>
        /// True when _vars is non-empty after a load; OnHasChannelsChanged requeries
        /// CheckSupportCommand from it.
        /// </summary>
        [ObservableProperty] private bool hasChannels;
        [ObservableProperty] private string filterText = "";
        /// <summary>
        /// When set, the grid drops channels whose Supported is false; channels not yet checked
        /// (null) stay visible.
        /// </summary>
        [ObservableProperty] private bool hideUnsupported;

        /// <summary>How many channels are ticked to log.</summary>
        [ObservableProperty] private int loggedCount;
        /// <summary>
        /// Shows Running / Stopped; the connection-lost path on the poll loop writes its own text
        /// here.
        /// </summary>
        [ObservableProperty] private string statusText = "Idle";
        [ObservableProperty] private bool isRunning;
        [ObservableProperty] private bool isRecording;
        [ObservableProperty] private string csvPath = "";
        [ObservableProperty] private int recordedRows;
        [ObservableProperty] private bool isConnecting;
        [ObservableProperty] private bool isResolving;
        /// <summary>
        /// Incremented on the UI thread once per poll iteration, whether or not that iteration's
        /// read succeeded.
        /// </summary>
        [ObservableProperty] private int tick;
        /// <summary>
        /// Collapsed automatically when polling starts (OnIsRunningChanged), which also switches
        /// DashMode on.
        /// </summary>
        [ObservableProperty] private bool setupExpanded = true;
        [ObservableProperty] private bool logExpanded;
        [ObservableProperty] private bool dashMode;

        /// <summary>
        /// Shared measurement catalog; every resolution path calls EnsureLoaded on a worker thread
        /// before looking up sections.
        /// </summary>
        private readonly MeasCatalog _meas = new MeasCatalog();
        /// <summary>
        /// Replaced as a whole whenever the channel set changes, with UnsubscribeVarEvents before
        /// and SubscribeVarEvents after each swap, so handlers always follow the current list.
        /// </summary>
        private List<Variable> _vars = new List<Variable>();
        /// <summary>
        /// Maps each logged channel to its chart series; RebuildSeries rebuilds it, and the poll
        /// loop copies it on the UI thread each iteration to decide what to read.
        /// </summary>
        private readonly Dictionary<Variable, PlotSeries> _seriesByVar = new Dictionary<Variable, PlotSeries>();

        public ObservableCollection<PlotSeries> ActiveSeries { get; } = new ObservableCollection<PlotSeries>();

        /// <summary>The channels shown on the gauge dash: every logged channel.</summary>
        public ObservableCollection<Variable> DashRows { get; } = new ObservableCollection<Variable>();

        /// <summary>Every log line, shared app-wide.</summary>
        public ObservableCollection<LogEntry> Log => AppLogService.Instance.Log;

        /// <summary>The most recently recorded CSV's path (null until one exists) — lets
        /// <c>BasicLoggingView</c> decide whether to offer a chart-image export for it.</summary>
        public string LastRecordingPath => _lastWrittenCsvPath;

        /// <summary>
        /// Panel for configs pushed to this screen; created in the constructor with callbacks back
        /// into this view model.
        /// </summary>
        public PushedCfgPanel PushedCfgs { get; }
        public bool IsConnected => ConnectionService.Instance.IsConnected;
        /// <summary>
        /// Cancels the current poll loop; Stop nulls it, so every Start gets a fresh source and
        /// token.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// Handle of the running poll loop; only OnBusWanted waits on it.
        /// </summary>
        private Task? _pollTask;
        /// <summary>
        /// Open recording file with AutoFlush on, so each row reaches the stream as it is written;
        /// set by StartRecording, disposed and cleared by StopRecordingInternal.
        /// </summary>
        private StreamWriter? _csv;
        /// <summary>
        /// The header lines go out with the first recorded frame, in that frame's channel order;
        /// every row keeps to these channels. Null until the header is written.
        /// </summary>
        private List<Variable>? _csvVars;
        /// <summary>
        /// Started with the recording; its elapsed milliseconds become each row's time_ms value.
        /// </summary>
        private Stopwatch? _recordSw;
        private int _rowCount;
        /// <summary>
        /// First choice for FamilyKey and DefaultCsvName. Filled from the UDS identity, the KWP
        /// name, the VIN or a fixed label, depending on the connection path.
        /// </summary>
        private string _ecuPartNumber = "";
        private string? _lastWrittenCsvPath;
        /// <summary>
        /// Path of the cfg currently driving the channel list; it is remembered per family key and
        /// handed to the editor.
        /// </summary>
        private string? _lastOpenedCfgPath;
        /// <summary>
        /// Whether the current channels came from a cfg; only changes the wording of read-failure
        /// messages.
        /// </summary>
        private bool _channelsFromCfg;
        /// <summary>
        /// True when the last loaded set held RAM channels before they were stripped; RememberCfg
        /// refuses to store such a cfg on a BmwSession.
        /// </summary>
        private bool _lastCfgHadRam;
        /// <summary>
        /// Set by the cancel commands and read by the probe's cancel callback; CheckSupport clears
        /// it at the start of each check.
        /// </summary>
        private bool _probeCancel;
        /// <summary>
        /// Progress callback from the channel library window; set only while that window's
        /// CheckSupportAsync is running.
        /// </summary>
        private Action<int, int>? _checkProgressSink;
        /// <summary>
        /// Full identity from ReadFull. KWP preset sessions set it to null, so FamilyKey falls back
        /// to _ecuPartNumber or the section.
        /// </summary>
        private EcuIdentity.Identity? _identity;
        private string? _sortColumn;
        private bool _sortDescending;
        private const string LiveOwnerName = "Basic Logging";
        /// <summary>
        /// Result of the previous read. Null before the first read after Start, so the first
        /// failure is always reported; afterwards it limits the failure message to one per streak
        /// and posts "Read recovered." on the way back.
        /// </summary>
        private bool? _lastReadOk;
        /// <summary>
        /// Consecutive polls that give neither a value nor an NRC before the connection is marked
        /// lost.
        /// </summary>
        private const int NoResponseDisconnectThreshold = 8;
        private int _consecutiveReadFailures;
        private bool _demoActive;

        /// <summary>
        /// Shows the family picker; ShowKwpFamilyChoices sets it, and a choice or a disconnect
        /// clears it.
        /// </summary>
        [ObservableProperty] private bool needsKwpFamily;

        /// <summary>Set when the connected ECU is a KWP 1A ME7 — drives the "Change ME7
        /// family…" affordance and keeps the family-selection prompt available.</summary>
        [ObservableProperty] private bool isKwpFamilySession;

        /// <summary>The ME7 family choices offered in the family picker.</summary>
        public ObservableCollection<KwpFamilyChoice> KwpFamilyChoices { get; } = new ObservableCollection<KwpFamilyChoice>();

        /// <summary>
        /// Bound to the family picker; any non-null selection is applied at once through
        /// OnSelectedKwpFamilyChanged.
        /// </summary>
        [ObservableProperty] private KwpFamilyChoice? selectedKwpFamily;
        [ObservableProperty] private string kwpFamilyPrompt = "";

        /// <summary>Redirect map for VAG labels the block catalogue names differently
        /// (vag_kwp_label_map.csv.gz). Lazily loaded.</summary>
        private static VagRedirectMap? _vagRedirects;

        /// <summary>
        /// The first access loads the map; a missing or unreadable resource gives an empty map, so
        /// lookups simply find no redirects.
        /// </summary>
        private static VagRedirectMap VagRedirects => _vagRedirects ??= LoadVagRedirects();

        public BasicLoggingViewModel()
        {
            // The panel opens pushed cfgs through OpenCfgDirect, and reports and marshals through
            // this view model's Post and RunOnUi.
            PushedCfgs = new PushedCfgPanel(OpenCfgDirect, s => Post(s), RunOnUi);
            // Another screen claiming live polling stops this one; a release (null owner) or this
            // screen's own claim is ignored.
            ConnectionService.Instance.LiveOwnerChanged += owner =>
            {
                if (owner == null || owner == LiveOwnerName) return;
                // The event may be raised on any thread, so the check and the stop are marshalled
                // to the UI thread.
                RunOnUi(() =>
                {
                    if (!IsRunning) return;
                    Post("Stopped — " + owner + " has taken over live polling (one screen at a time shares the bus).");
                    Stop();
                });
            };
            // Only IsConnected changes matter here. The handler re-raises it, drops the KWP family
            // state on disconnect, refreshes pushed cfgs on connect, and requeries every command
            // whose CanExecute reads the connection.
            ConnectionService.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(IsConnected)) return;
                OnPropertyChanged(nameof(IsConnected));
                OnPropertyChanged(nameof(ShowDemo));
                if (!IsConnected)
                {
                    NeedsKwpFamily = false;
                    IsKwpFamilySession = false;
                }
                else
                {
                    // Fire-and-forget: the refresh task is not awaited, so a slow refresh doesn't
                    // hold up the command requery below.
                    _ = PushedCfgs.RefreshAsync(true);
                }
                StartCommand.NotifyCanExecuteChanged();
                StartRecordingCommand.NotifyCanExecuteChanged();
                ConnectCommand.NotifyCanExecuteChanged();
                DisconnectCommand.NotifyCanExecuteChanged();
                RescanCommand.NotifyCanExecuteChanged();
                CheckSupportCommand.NotifyCanExecuteChanged();
                NotifyHints();
            };
        }

        // ---------------- Connection ----------------

        private bool CanConnect => !IsConnected && !IsConnecting;
        private bool CanDisconnect => IsConnected && !IsConnecting;

        /// <summary>
        /// True while connecting is the next step to offer the user; raised again by NotifyHints.
        /// </summary>
        public bool IsNextStepConnect => !IsConnected && !IsConnecting;

        public string? ConnectDisabledReason =>
            !IsConnected && IsConnecting ? "Connecting… please wait." : null;

        public string? DisconnectDisabledReason =>
            !IsConnected ? "Not connected." : IsConnecting ? "Connecting… please wait." : null;

        /// <summary>
        /// The three hint properties are computed, so they must be raised together whenever
        /// IsConnected or IsConnecting changes.
        /// </summary>
        private void NotifyHints()
        {
            OnPropertyChanged(nameof(IsNextStepConnect));
            OnPropertyChanged(nameof(ConnectDisabledReason));
            OnPropertyChanged(nameof(DisconnectDisabledReason));
        }

        /// <summary>
        /// Connects with the last settings on a worker thread. If nothing is loaded yet it resolves
        /// channels from the ECU; otherwise it keeps the loaded cfg and reads only enough identity
        /// to key the remembered cfg. It then starts polling if anything is ticked. IsConnecting
        /// stays true until the finally block, which keeps Connect and Disconnect disabled, and any
        /// exception becomes a "Connect failed" message.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanConnect))]
        private async Task Connect()
        {
            if (!ConnectionService.Instance.CanConnectWithLastSettings)
            {
                Post("No connection configured -- set a device (or BMW ENET host) in the connection bar at the top of the window.");
                return;
            }
            IsConnecting = true;
            Post("Connecting…");
            try
            {
                await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings(null));
                Post(ConnectionService.Instance.StatusText);
                // On AppPlatform.IsToyota a full KWP scan runs right after connecting, before
                // channels are resolved or kept.
                if (AppPlatform.IsToyota)
                {
                    LogPatchClient? scanClient = ConnectionService.Instance.Client;
                    if (scanClient != null)
                        await Task.Run(() => scanClient.KwpFullScan());
                }
                // Nothing loaded yet: resolve the channel list from this ECU's identity.
                if (!HasChannels)
                {
                    await ResolveAndLoadChannelsAsync();
                }
                else
                {
                    Post($"Using the loaded .cfg's {_vars.Count} channel(s) -- disconnect and reconnect to auto-resolve from this ECU's identity instead.");
                    LogPatchClient? c = ConnectionService.Instance.Client;
                    // A KWP preset session takes the key from the KWP identity's name. Otherwise
                    // DID 0xF187 is read and its text stored as the part number, and a failed read
                    // is ignored.
                    if (c != null && ConnectionService.Instance.ActiveKwpPreset != null)
                    {
                        _ecuPartNumber = ConnectionService.Instance.KwpIdent?.EcuName ?? "";
                    }
                    else if (c != null)
                    {
                        try
                        {
                            _ecuPartNumber = await Task.Run(() => EcuIdentity.ReadDid(c, 0xF187));
                        }
                        catch { }
                    }
                    // Still no part number and no section on AppPlatform.IsBmw: the SGBD index
                    // gives a section name, prefixed bmw_sgbd::, so FamilyKey has something to key
                    // on.
                    if (string.IsNullOrEmpty(_ecuPartNumber) && string.IsNullOrEmpty(_catalogSection) && c != null && AppPlatform.IsBmw)
                    {
                        try
                        {
                            await Task.Run(() => _meas.EnsureLoaded());
                            string? sgbd = await Task.Run(() => EcuIdentity.ReadBmwSgbdSection(c, _meas));
                            if (!string.IsNullOrEmpty(sgbd))
                                _catalogSection = "bmw_sgbd::" + sgbd;
                        }
                        catch { }
                    }
                    // Ties the kept cfg to this ECU's key, so the next connection to the same ECU
                    // restores it.
                    string famKey = FamilyKey();
                    if (!string.IsNullOrEmpty(famKey) && _lastOpenedCfgPath != null)
                        RememberCfg(famKey, _lastOpenedCfgPath);
                }
                // CanStart also requires a ticked channel and no running loop, so this is a no-op
                // when nothing is ticked.
                if (CanStart) Start();
            }
            catch (Exception ex)
            {
                Post("Connect failed: " + ex.Message);
            }
            finally
            {
                IsConnecting = false;
            }
        }

        /// <summary>
        /// Stops polling and recording before closing the connection, so the loop isn't left
        /// reading a closed client. A disconnect error is reported, but "Disconnected." is still
        /// posted.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDisconnect))]
        private void Disconnect()
        {
            Stop();
            try
            {
                ConnectionService.Instance.Disconnect();
            }
            catch (Exception ex)
            {
                Post("Disconnect error: " + ex.Message);
            }
            Post("Disconnected.");
        }

        /// <summary>
        /// Resolution must not overlap a connect or a running resolution, since both replace _vars.
        /// </summary>
        private bool CanRescan => IsConnected && !IsConnecting && !IsResolving;

        /// <summary>
        /// Re-runs resolution from the ECU identity, replacing whatever is loaded, including a cfg
        /// the user opened.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRescan))]
        private async Task Rescan()
        {
            await ResolveAndLoadChannelsAsync();
        }

        // ---------------- .cfg files ----------------

        public void OpenCfgDirect(string path)
        {
            // A picker error containing "import the .ecu" means no names matched the catalog; it
            // is replaced with guidance for this screen.
            if (!TryLoadCfgFile(path, out List<Variable> vars, out string error))
            {
                string msg = error.Contains("import the .ecu")
                    ? "This .cfg's channel names don't match anything in the built-in catalog. Basic Logging doesn't use .ecu files -- save the .cfg from Basic Logging itself, or from Advanced RAM Logging's catalog-resolved (not .ecu-based) channels."
                    : error;
                PostError("Open cfg: " + msg);
                return;
            }
            // The path is stored before LoadVars, so Save, the editor and RememberCfg see this
            // file as the current cfg.
            _lastOpenedCfgPath = path;
            LoadVars(vars, $"'{Path.GetFileName(path)}' ({vars.Count} channel(s))", fromCfg: true);
            // Loading always stops polling; this restarts it when possible.
            ResumeLiveIfConnected();
        }

        /// <summary>
        /// Starts polling when connected and something is ticked. When connected with nothing
        /// ticked it says so instead, and when disconnected it does nothing.
        /// </summary>
        private void ResumeLiveIfConnected()
        {
            if (IsConnected && CanStart)
            {
                Start();
                return;
            }
            if (IsConnected && LoggedCount == 0)
                Post("No channels are ticked -- tick at least one to see live values.");
        }

        /// <summary>Loads a .cfg: a catalog-named cfg is resolved against the catalog directly,
        /// anything else goes through the channel picker.</summary>
        private bool TryLoadCfgFile(string path, out List<Variable> selected, out string error)
        {
            // Fast path: a catalog-named cfg is matched by name and location against the catalog,
            // limited to the current section when one is known.
            try
            {
                if (ProfileIo.CfgIsCatalog(path))
                {
                    ProfileIo.ReadCfgNamesLoc(path, out List<string> names, out List<string> locs);
                    if (names.Count > 0)
                    {
                        int resolvedCount = 0;
                        string? resolveNote = null;
                        List<Variable> resolved = ChannelCatalogResolver.Resolve(_meas, names, locs, ref resolvedCount, false, ref resolveNote,
                            string.IsNullOrEmpty(_catalogSection) ? null : _catalogSection, 0);
                        // Duplicates collapse by TickKey, compared case-insensitively; when two
                        // cfg lines resolve to the same key, only the first is kept.
                        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var unique = new List<Variable>();
                        foreach (Variable v in resolved)
                            if (seenKeys.Add(ChannelLibraryViewModel.TickKey(v))) unique.Add(v);
                        // Zero unique channels, or any exception above, falls through to the
                        // picker path.
                        if (unique.Count > 0)
                        {
                            selected = unique;
                            error = "";
                            return true;
                        }
                    }
                }
            }
            catch { }

            // The picker is driven without being shown: it loads the cfg, OK is executed in code,
            // and its selection is taken. When it isn't confirmed or selects nothing, its
            // StatusText becomes the error.
            var picker = new ChannelPickerViewModel(_meas);
            picker.LoadCfg(path);
            ((ICommand)picker.OkCommand).Execute(null);
            if (!picker.Confirmed || picker.Selected.Count == 0)
            {
                selected = new List<Variable>();
                error = picker.StatusText;
                return false;
            }
            selected = picker.Selected;
            error = "";
            return true;
        }

        public void SaveCfgDirect(string path)
        {
            // Only ticked channels are saved; with none ticked, nothing is written.
            List<Variable> logged = _vars.Where(v => v.Log).ToList();
            if (logged.Count == 0)
            {
                Post("Tick some channels first.");
                return;
            }
            try
            {
                ProfileIo.SaveCfg(path, null, logged, 10);
                Post($"{logged.Count} channel(s) saved to {Path.GetFileName(path)}.");
                // The saved file becomes the current cfg and, when a family key exists, the
                // remembered one (subject to RememberCfg's RAM rule).
                _lastOpenedCfgPath = path;
                string famKey = FamilyKey();
                if (!string.IsNullOrEmpty(famKey)) RememberCfg(famKey, path);
            }
            catch (Exception ex)
            {
                Post("Save .cfg failed: " + ex.Message);
            }
        }

        // ---------------- Channel resolution ----------------

        /// <summary>Reads the ECU identity and picks its channel list: variant section, guessed section,
        /// BMW SGBD index, Toyota fallback, then the remembered cfg, else generic OBD-II PIDs.</summary>
        private async Task ResolveAndLoadChannelsAsync()
        {
            LogPatchClient? client = ConnectionService.Instance.Client;
            if (client == null)
            {
                Post("Not connected.");
                return;
            }
            // IsResolving keeps Rescan disabled until the finally block; support answers from a
            // previous ECU are discarded.
            IsResolving = true;
            _supportMap.Clear();
            try
            {
                KwpPreset? preset = ConnectionService.Instance.ActiveKwpPreset;
                // KWP preset sessions have their own resolution path and skip the UDS identity
                // read.
                if (preset != null)
                {
                    await ResolveKwpChannelsAsync(preset);
                    return;
                }

                Post("Reading ECU identity…");
                // The identity read runs off the UI thread; its part number becomes the first
                // choice for FamilyKey.
                EcuIdentity.Identity ident = await Task.Run(() => EcuIdentity.ReadFull(client, AppPlatform.IsBmw));
                string name = ident.Name;
                string odx = ident.Odx;
                string part = ident.Part;
                _identity = ident;
                _ecuPartNumber = part;
                Post("ECU identity: " + ident.Summary());
                // All three fields empty means the ECU gave no identity; ConnectionService may
                // then post advice about a KWP preset.
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(odx) && string.IsNullOrEmpty(part))
                    ConnectionService.Instance.AdviseKwpPresetIfSilentPorsche(m => Post(m));

                await Task.Run(() => _meas.EnsureLoaded());
                if (!_meas.Loaded)
                {
                    Post("Channel library not available" + (_meas.Error.Length > 0 ? ": " + _meas.Error : ".") + " (measurement_catalog.csv should sit beside the app.)");
                    return;
                }

                // The section lookup falls through in turn: the variant table by ODX/part, then a
                // guess from part, name and the K-line flag, then ResolvePorscheSection.
                string? section = null;
                if (!string.IsNullOrEmpty(odx) || !string.IsNullOrEmpty(part))
                    section = _meas.LoadVariantSection(odx, part);
                if (string.IsNullOrEmpty(section))
                    section = _meas.GuessSection(part, name, client.IsKline);
                if (string.IsNullOrEmpty(section))
                    section = _meas.ResolvePorscheSection(odx, name, part);
                // A section whose rows are all IsReferenceOnly has nothing readable, so it is
                // dropped and the later fallbacks get a chance.
                if (!string.IsNullOrEmpty(section))
                {
                    List<Variable> sectionRows = _meas.Get(section);
                    if (sectionRows != null && sectionRows.Count > 0 && sectionRows.All(r => r.IsReferenceOnly))
                    {
                        Post("Catalog section '" + section + "' is a reference list (no readable channels) -- looking for this ECU's own variant instead.");
                        section = null;
                    }
                }
                // AppPlatform.IsBmw: read the SGBD index when nothing matched; a read error is
                // ignored and leaves the section empty.
                if (string.IsNullOrEmpty(section) && AppPlatform.IsBmw)
                {
                    string? sgbd = null;
                    try
                    {
                        sgbd = await Task.Run(() => EcuIdentity.ReadBmwSgbdSection(client, _meas));
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(sgbd))
                    {
                        section = "bmw_sgbd::" + sgbd;
                        Post("BMW variant from SGBD-Index -> " + sgbd + ".");
                    }
                }
                // AppPlatform.IsToyota gets a fixed catalog section when nothing else matched.
                if (string.IsNullOrEmpty(section) && AppPlatform.IsToyota)
                {
                    section = _meas.ResolveSection("Toyota Land Cruiser D-4D");
                    if (!string.IsNullOrEmpty(section))
                        Post("Toyota has no UDS identity (pure KWP2000) -- using the known Land Cruiser D-4D catalog section.");
                }
                // PreferScaledSibling may swap the section for a sibling. Only a section with rows
                // becomes _catalogSection, which TryLoadCfgFile below resolves against.
                if (!string.IsNullOrEmpty(section))
                    section = _meas.PreferScaledSibling(section);
                if (!string.IsNullOrEmpty(section) && _meas.SectionCount(section) > 0)
                    _catalogSection = section;

                // A remembered cfg for this family wins over the catalog section. It is skipped if
                // the file is missing or fails to load, and forgotten if it holds RAM channels on
                // a BmwSession.
                string famKey = FamilyKey();
                if (!string.IsNullOrEmpty(famKey))
                {
                    string lastCfg = AppSettings.GetString("LastCfg_" + famKey, "");
                    if (!string.IsNullOrEmpty(lastCfg) && File.Exists(lastCfg)
                        && TryLoadCfgFile(lastCfg, out List<Variable> cfgVars, out _)
                        && !ForgetIfRamCfgOnBmw(famKey, cfgVars))
                    {
                        _lastOpenedCfgPath = lastCfg;
                        LoadVars(cfgVars, $"last-used config for this ECU ('{Path.GetFileName(lastCfg)}', {cfgVars.Count} channel(s))", fromCfg: true);
                        return;
                    }
                }

                List<Variable> vars;
                string summary;
                // The list is copied, but its Variable objects are the catalog's own, so unticking
                // here also clears Log on the catalog rows.
                if (!string.IsNullOrEmpty(section) && _meas.SectionCount(section) > 0)
                {
                    vars = new List<Variable>(_meas.Get(section));
                    foreach (Variable v in vars) v.Log = false;
                    summary = $"catalog section '{section}' ({vars.Count} channel(s))";
                    _catalogSection = section;
                }
                else
                {
                    // Mode 01 fallback. A failed or empty PID scan keeps every table entry, so the
                    // user still gets the full list, and only a non-empty scan filters it.
                    // Example: a scan returning two IDs keeps the two matching table rows.
                    Post("No catalog section matched this ECU's identity -- falling back to generic OBD-II Mode 01 PIDs.");
                    List<byte>? sup = null;
                    try
                    {
                        sup = await Task.Run(() => client.ScanObdPids(700));
                    }
                    catch { }
                    vars = new List<Variable>();
                    foreach (Obd2Pids.Def d in Obd2Pids.Table)
                        if (sup == null || sup.Count == 0 || sup.Contains(d.Id)) vars.Add(Obd2Pids.ToVar(d));
                    summary = vars.Count > 0 ? $"generic OBD-II Mode 01 ({vars.Count} PID(s))" : "(no channels found for this ECU)";
                }

                // Nothing to offer: HasChannels goes false, and the previous _vars stays in place.
                if (vars.Count == 0)
                {
                    HasChannels = false;
                    ChannelSummary = "No channels available for this ECU -- neither a catalog section nor OBD-II PIDs matched.";
                    Post(ChannelSummary);
                    return;
                }

                // One channel starts ticked, engine speed when PickEngineRpm finds one, so polling
                // can begin right after LoadVars.
                foreach (Variable v in vars) v.Log = false;
                Variable? first = PickEngineRpm(vars);
                if (first != null)
                {
                    first.Log = true;
                    Post($"Ticked \"{first.Name}\" as a starting channel — use \"Open / Edit cfg…\" to pick from all {vars.Count}.");
                }
                else
                {
                    Post($"No engine-speed channel in this catalog section — nothing ticked. Open \"Open / Edit cfg…\" to pick from all {vars.Count}, "
                       + "or run \"Check supported channels\" there first to see which of them this ECU actually answers.");
                }
                // Example: name "ECU" with an empty part gives "  ·  ECU"; name and part both
                // empty give no suffix.
                string identSuffix = string.IsNullOrEmpty(name) && string.IsNullOrEmpty(part) ? "" : ("  ·  " + name + " " + part).TrimEnd();
                LoadVars(vars, summary + identSuffix, fromCfg: false);
            }
            finally
            {
                IsResolving = false;
            }
        }

        /// <summary>Channel resolution for a KWP preset session: ISO 9141 → OBD-II PIDs, VAG → measuring
        /// blocks, a preset with its own section → that section, else the ME7 family choice.</summary>
        private async Task ResolveKwpChannelsAsync(KwpPreset preset)
        {
            KwpIdentity? ident = ConnectionService.Instance.KwpIdent;
            // Called before any catalog work, on every KWP preset path.
            ConnectionService.Instance.Client?.ArmKwpBlockDiag();
            // _identity is cleared so FamilyKey uses the KWP name or the section rather than a
            // previous UDS identity.
            _identity = null;
            _ecuPartNumber = ident?.EcuName ?? "";
            Post("ECU identity (KWP 1A): " + (string.IsNullOrEmpty(ident?.EcuName) ? "(none)" : ident!.EcuName)
                + (string.IsNullOrEmpty(ident?.Vin) ? "" : "  ·  VIN " + ident!.Vin));
            await Task.Run(() => _meas.EnsureLoaded());
            if (!_meas.Loaded)
            {
                Post("Channel library not available" + (_meas.Error.Length > 0 ? ": " + _meas.Error : ".") + " (measurement_catalog.csv should sit beside the app.)");
                return;
            }
            // The branch order matters: Iso9141 first, then Make.Vag, then a preset with its own
            // MeasSection, and only then the family picker.
            if (preset.Iso9141)
            {
                IsKwpFamilySession = false;
                // Iso9141 keys the remembered cfg on the VIN, or on a fixed label when no VIN was
                // read.
                _ecuPartNumber = !string.IsNullOrEmpty(ident?.Vin) ? ident!.Vin : "EMS2000";
                await LoadSupportedObdPidsAsync();
                return;
            }
            if (preset.Make == Make.Vag)
            {
                ResolveVagKwpChannels(ident, preset);
                return;
            }
            if (preset.MeasSection != null)
            {
                IsKwpFamilySession = false;
                // BmwFast presets use a fixed family key, since no part number is read here.
                if (preset.BmwFast) _ecuPartNumber = "EMS2K";
                LoadKwpSection(preset.MeasSection);
                return;
            }
            // Family session: the section is cleared so nothing from a previous ECU lingers. The
            // section chosen last time (ConnectionService.KwpMeasSection) is reused if the catalog
            // still has rows for it.
            IsKwpFamilySession = true;
            _catalogSection = "";
            string remembered = ConnectionService.Instance.KwpMeasSection ?? "";
            if (remembered.Length > 0 && _meas.SectionCount(remembered) > 0)
            {
                Post("Using " + Me7FamilyLabel(remembered) + ", picked last time for this ECU. \"ME7 family…\" changes it.");
                LoadKwpSection(remembered);
                return;
            }
            ShowKwpFamilyChoices(ident);
        }

        /// <summary>
        /// Reads the gzip resource when it is present; any failure gives an empty map instead of an
        /// exception.
        /// </summary>
        private static VagRedirectMap LoadVagRedirects()
        {
            try
            {
                using Stream? s = AppData.OpenData("vag_kwp_label_map.csv.gz");
                if (s != null) return VagRedirectMap.FromGzip(s);
            }
            catch { }
            return VagRedirectMap.FromLines(Array.Empty<string>());
        }

        /// <summary>Resolves the VAG measuring-block catalog section from the KWP identity.</summary>
        private void ResolveVagKwpChannels(KwpIdentity? ident, KwpPreset preset)
        {
            IsKwpFamilySession = false;
            // A part number parsed from the KWP name keys the remembered cfg; when none parses,
            // the fixed key "VAG-ME7" is used.
            string? part = VagKwpSectionResolver.PartFromIdent(ident?.EcuName);
            _ecuPartNumber = part ?? "VAG-ME7";
            // Matches the KWP name against the catalog sections, consulting the redirect map. Null
            // means no section, with reason saying why; note adds detail on a match.
            string? section = VagKwpSectionResolver.Resolve(
                ident?.EcuName,
                _meas.Sections,
                VagRedirects.Lookup,
                out string reason,
                out _,
                out string note);
            // No section found: explain why, then point to what still works for this preset's
            // transport (Kw1281, Tp20 or other).
            if (section == null)
            {
                Post($"Basic (VCDS measuring blocks) has no channel list for this ECU. {reason}");
                Post(preset.Kw1281
                    ? "Fault Codes still works for this module."
                    : preset.Tp20
                        ? "No measuring-block list is guessed from a near-miss part number. " +
                          "Advanced RAM Logging needs no list: open the MED9 .ecu / .cfg that matches " +
                          "this car's flash (e.g. S3_DSG_115AP.ecu) and log by RAM address. " +
                          "Fault Codes still works."
                        : "Advanced needs no catalog list: open an ME7Logger .ecu / .cfg for this ECU and log by RAM address.");
                return;
            }
            // VagBlocks makes the poll loop prefer the client's computed physical values over the
            // raw conversion.
            var client = ConnectionService.Instance.Client;
            if (client != null)
                client.VagBlocks = true;
            Post($"VAG measuring blocks: {section}" + (note.Length > 0 ? $" ({note})" : ""));
            LoadKwpSection(section);
        }

        /// <summary>The 996/997 ECUs talk identical KWP 1A — the identity cannot separate them — so the
        /// user chooses, and the remembered choice comes back from settings on the next connection.</summary>
        private void ShowKwpFamilyChoices(KwpIdentity? ident)
        {
            // Clearing the selection first lets the same entry be picked again later and still
            // fire OnSelectedKwpFamilyChanged; the null itself is ignored there.
            SelectedKwpFamily = null;
            KwpFamilyChoices.Clear();
            // Only sections with rows are offered, each with its channel count; the list is
            // rebuilt on every call.
            foreach (string s in KwpPreset.Me7KlineSections)
            {
                int n = _meas.SectionCount(s);
                if (n > 0) KwpFamilyChoices.Add(new KwpFamilyChoice(s, Me7FamilyLabel(s), n));
            }
            if (KwpFamilyChoices.Count == 0)
            {
                PostError("No ME7 channel lists in the catalog (measurement_catalog.csv).");
                return;
            }
            KwpFamilyPrompt = "Which ME7 is this? Its identity can't tell the 996/997 families apart, so pick the car"
                + (string.IsNullOrEmpty(ident?.EcuName) ? "." : " (the ECU reports \"" + ident!.EcuName + "\").");
            NeedsKwpFamily = true;
            Post("Pick the ME7 family to load its channel list.");
        }

        /// <summary>Applies and remembers the chosen ME7 family — also reused to switch family in place.</summary>
        private void ChooseKwpFamily(KwpFamilyChoice choice)
        {
            NeedsKwpFamily = false;
            // The choice is saved under the KWP family key in settings, and on ConnectionService,
            // which ResolveKwpChannelsAsync reads back as the remembered section.
            string key = KwpPreset.FamilyKey(ConnectionService.Instance.KwpIdent);
            if (key.Length > 0) AppSettings.SetString(key, choice.Section);
            ConnectionService.Instance.KwpMeasSection = choice.Section;
            LoadKwpSection(choice.Section);
        }

        /// <summary>Switch ME7 family mid-session.</summary>
        [RelayCommand]
        private void ChangeKwpFamily()
        {
            // Ignored unless connected in a family session; polling stops before the picker
            // reopens, and the current channels stay loaded until a new pick.
            if (!IsConnected || !IsKwpFamilySession) return;
            Stop();
            ShowKwpFamilyChoices(ConnectionService.Instance.KwpIdent);
        }

        /// <summary>Copies the section's channels from the shared catalog, re-ticks the last-used config's
        /// channels or else a starting channel, and starts polling if connected.</summary>
        private void LoadKwpSection(string section)
        {
            // An empty or unknown section is reported and leaves the current channels untouched.
            if (_meas.SectionCount(section) == 0)
            {
                PostError($"Catalog section '{section}' is missing.");
                return;
            }
            _catalogSection = section;
            var vars = new List<Variable>(_meas.Get(section));
            foreach (Variable v in vars) v.Log = false;

            // Remembered config for this ECU family → restore its tick set.
            string famKey = FamilyKey();
            // No family key means no lookup at all, so nothing is restored and the default pick
            // below applies.
            string lastCfg = famKey.Length > 0 ? AppSettings.GetString("LastCfg_" + famKey, "") : "";
            int restored = 0;
            if (lastCfg.Length > 0 && File.Exists(lastCfg))
            {
                try
                {
                    ProfileIo.ReadCfgNamesLoc(lastCfg, out List<string> names, out List<string> locs);
                    // Each cfg name must equal a channel name, and its location too when the cfg
                    // gives one; names beyond the end of the location list skip the location
                    // check. A channel already ticked is not counted again.
                    for (int i = 0; i < names.Count; i++)
                    {
                        string? loc = i < locs.Count ? locs[i] : null;
                        Variable? hit = vars.FirstOrDefault(v =>
                            string.Equals(v.Name, names[i], StringComparison.OrdinalIgnoreCase)
                            && (loc == null || string.Equals(v.LocationText, loc, StringComparison.OrdinalIgnoreCase)));
                        if (hit != null && !hit.Log) { hit.Log = true; restored++; }
                    }
                }
                catch { restored = 0; }
            }
            if (restored > 0)
            {
                _lastOpenedCfgPath = lastCfg;
                Post($"Re-ticked {restored} channel(s) from this ECU's last-used config ('{Path.GetFileName(lastCfg)}').");
            }
            else
            {
                // ME7 families: prefer a lid-06 2-byte channel, then engine speed.
                bool me7Default = Array.IndexOf(KwpPreset.Me7KlineSections, section) >= 0
                               || section == KwpPreset.Me781TCan.MeasSection;
                Variable? first = me7Default
                    ? vars.FirstOrDefault(v => string.Equals(v.LocationText, "lid:06", StringComparison.OrdinalIgnoreCase)
                                               && v.Size == 2)
                    : null;
                first ??= PickEngineRpm(vars);
                if (first != null)
                {
                    first.Log = true;
                    Post($"Ticked \"{first.Name}\" as a starting channel — use \"Open / Edit cfg…\" to pick from all {vars.Count}.");
                }
                else
                {
                    Post($"No engine-speed channel in this section — nothing ticked. Open \"Open / Edit cfg…\" to pick from all {vars.Count}.");
                }
            }

            LoadVars(vars, $"catalog section '{section}' ({vars.Count} channel(s))", fromCfg: false);
            // LoadVars stopped polling; it restarts here only when connected and something is
            // ticked.
            if (IsConnected && CanStart) Start();
        }

        /// <summary>ISO 9141 sessions: loads the standard OBD-II Mode 01 PIDs the ECU reports supporting,
        /// named and unit'd from the OBD-II table; the user can untick anything unwanted.</summary>
        private async Task LoadSupportedObdPidsAsync()
        {
            // No client means no scan and no change to the loaded channels.
            LogPatchClient? client = ConnectionService.Instance.Client;
            if (client == null) return;
            _catalogSection = ""; // no catalog section here — live OBD values only
            List<byte>? sup = null;
            try
            {
                sup = await Task.Run(() => client.ScanObdPids(700));
            }
            catch { }

            var vars = new List<Variable>();
            // Unlike the fallback in ResolveAndLoadChannelsAsync, a null or empty scan here yields
            // no channels at all.
            if (sup != null)
            {
                foreach (Obd2Pids.Def d in Obd2Pids.Table)
                    if (sup.Contains(d.Id)) vars.Add(Obd2Pids.ToVar(d));
            }

            if (vars.Count == 0)
            {
                HasChannels = false;
                // The message tells apart "no reply" (null or empty scan) from "replied, but no
                // table match".
                ChannelSummary = sup == null || sup.Count == 0
                    ? "The ECU didn't report its supported OBD-II PIDs (no 41 00 reply) -- nothing to log. Reconnect to try again."
                    : "None of the ECU's supported PIDs are in the OBD-II table.";
                Post(ChannelSummary);
                return;
            }

            foreach (Variable v in vars) v.Log = false;
            Variable? first = PickEngineRpm(vars);
            if (first != null)
            {
                first.Log = true;
                Post($"Ticked \"{first.Name}\" as a starting channel — tick others in the grid.");
            }
            LoadVars(vars, $"OBD-II Mode 01 ({vars.Count} PID(s) this ECU supports)", fromCfg: false);
            if (IsConnected && CanStart) Start();
        }

        /// <summary>Display labels for the ME7 family sections.</summary>
        private static string Me7FamilyLabel(string section)
        {
            // Known section strings map to short picker labels; any other section is shown by its
            // own name.
            switch (section)
            {
                case "Engine · ME72 996 [Durametric]": return "ME7.2 — 996";
                case "Engine · ME78 996 987 [Durametric]": return "ME7.8 — 996 / 987";
                case "Engine · ME781 997 [Durametric]": return "ME7.8.1 — 997.1";
                case "Engine · ME78T [Durametric]": return "ME7.8T — 996 Turbo";
                case "Engine · ME781 997 [PIWIS2]": return "ME7.8.1 — 997.1, all blocks (PIWIS2)";
                case "Engine · ME78 997 987 [PIWIS2 unverified]": return "ME7.8 — 997 / 987, all blocks (PIWIS2, not car-verified)";
                default: return section;
            }
        }

        // ---------------- Loaded channels ---------------

        /// <summary>The variables currently loaded (empty otherwise).</summary>
        public IReadOnlyList<Variable> LoadedVars => _vars;

        /// <summary>BMW platform, or a BMW D-CAN / ENET client connection.</summary>
        private static bool BmwSession()
        {
            // Checks the platform flag first, then the live client's transport flags; with no
            // client only the platform counts.
            LogPatchClient? c = ConnectionService.Instance.Client;
            return AppPlatform.IsBmw || (c != null && (c.IsBmwDCan || c.IsBmwEnet));
        }

        /// <summary>Drops RAM-address channels on a BMW session. Drops are logged.</summary>
        private List<Variable> StripBmwRam(List<Variable> vars, out int dropped)
        {
            // Returns the same list untouched when this is not a BmwSession or it holds no RAM
            // channels; otherwise posts the count and returns StripRam's result.
            dropped = 0;
            if (!BmwSession()) return vars;
            dropped = vars.Count(BmwRamGuard.IsRam);
            if (dropped == 0) return vars;
            Post($"{dropped} RAM channel(s) removed -- RAM logging is Advanced only on BMW (RAM addresses are specific to one software build, "
               + "and Advanced checks the ECU's software list before reading them).");
            return BmwRamGuard.StripRam(vars);
        }

        /// <summary>Stores the remembered config for this ECU, refusing BMW configs that still hold
        /// RAM-address channels — restoring one on a BMW just strips it again on every connect.</summary>
        private void RememberCfg(string famKey, string path)
        {
            // Leaves any previously remembered path in place when refusing.
            if (_lastCfgHadRam && BmwSession()) return;
            AppSettings.SetString("LastCfg_" + famKey, path);
        }

        /// <summary>Clears an already remembered RAM-channel config on a BMW (then there is nothing to
        /// restore). Returns true when anything was forgotten.</summary>
        private bool ForgetIfRamCfgOnBmw(string family, List<Variable> vars)
        {
            // Setting the key to "" makes later resolutions skip it, since they test for an empty
            // path before loading.
            if (!BmwSession() || !vars.Any(BmwRamGuard.IsRam)) return false;
            AppSettings.SetString("LastCfg_" + family, "");
            Post("The remembered config for this ECU holds RAM-address channels, which Basic Logging does "
               + "not read on BMW -- it is no longer restored here. Open it in Advanced RAM Logging, "
               + "which checks it against this ECU's software.");
            return true;
        }

        /// <summary>Replaces the polled variables with a new loaded set. Stops the running loop.</summary>
        private void LoadVars(List<Variable> vars, string summarySuffix, bool fromCfg = false)
        {
            // The order matters. Polling stops first so the worker isn't reading the old list,
            // then the old variables are unsubscribed and the RAM content is noted before
            // stripping. Only then are the new ones subscribed, the client reset and the series
            // and rows rebuilt. fromCfg defaults to false.
            Stop();
            UnsubscribeVarEvents();
            _lastCfgHadRam = vars.Any(BmwRamGuard.IsRam);
            vars = StripBmwRam(vars, out _);
            _vars = vars;
            _channelsFromCfg = fromCfg;
            SubscribeVarEvents();
            // Resets the client's identifier state for the new set; it does nothing without a
            // client.
            ArmFromEcu();
            RebuildSeries();
            RebuildChannelRows();
            HasChannels = _vars.Count > 0;
            ChannelSummary = "Loaded " + summarySuffix + ".";
            Post(ChannelSummary);
            StartCommand.NotifyCanExecuteChanged();
            StartRecordingCommand.NotifyCanExecuteChanged();
        }

        private void SubscribeVarEvents()
        {
            // Must pair with UnsubscribeVarEvents on the same list, or variables from an old set
            // keep triggering rebuilds.
            foreach (Variable v in _vars) v.PropertyChanged += OnVarPropertyChanged;
        }

        private void UnsubscribeVarEvents()
        {
            foreach (Variable v in _vars) v.PropertyChanged -= OnVarPropertyChanged;
        }

        private void OnVarPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A Log change rebuilds both series and grid, a Supported change only the grid;
            // RunOnUi runs at once on the UI thread and posts from any other thread.
            if (e.PropertyName == nameof(Variable.Log))
            {
                RunOnUi(() =>
                {
                    RebuildSeries();
                    RebuildChannelRows();
                });
            }
            else if (e.PropertyName == nameof(Variable.Supported))
            {
                RunOnUi(RebuildChannelRows);
            }
        }

        // ---------------- Catalog arming ---------------

        private void ArmFromEcu()
        {
            // Puts the client in DID-only mode with HslMode off, and clears its source-DID, DID,
            // dynamic-DID and HSL state so the new channel set starts from nothing.
            LogPatchClient? client = ConnectionService.Instance.Client;
            if (client == null) return;
            client.DidOnly = true;
            client.HslMode = false;
            client.SrcDidReset();
            client.DidReset();
            client.DynDidReset();
            client.HslReset();
        }

        /// <summary>A channel gets the palette slot of its order among *logged* channels, reassigned
        /// whenever logging membership changes.</summary>
        private void RebuildSeries()
        {
            // History is discarded: every rebuild creates fresh series, so ticking or unticking
            // one channel empties all charts. Example: logged channels A, C and E out of five get
            // palette slots 0, 1 and 2.
            ActiveSeries.Clear();
            _seriesByVar.Clear();
            int n = 0;
            foreach (Variable v in _vars)
            {
                if (!v.Log) continue;
                var series = new PlotSeries(v.Name, v.Unit, Palette[n % Palette.Length], HistoryCapacity);
                _seriesByVar[v] = series;
                ActiveSeries.Add(series);
                n++;
            }
            // LoggedCount feeds CanStart and CanRecord; OnLoggedCountChanged requeries Start.
            LoggedCount = _seriesByVar.Count;
            DashRows.Clear();
            foreach (Variable v in _seriesByVar.Keys)
                DashRows.Add(v);
        }

        /// <summary>The channel grid — the logged channels, filtered and sorted.</summary>
        public ObservableCollection<Variable> ChannelRows { get; } = new ObservableCollection<Variable>();

        /// <summary>Every variable currently being polled (channels ticked to log), filtered by the
        /// hide-unsupported option and the filter text, in the current sort.</summary>
        private void RebuildChannelRows()
        {
            ChannelRows.Clear();

            // The terms are computed once per rebuild and reused for every channel.
            string[] terms = TextFilter.Terms(FilterText);
            // Only channels actually being polled ("tick to log") are shown in this grid.
            IEnumerable<Variable> q = _vars.Where(v => v.Log);
            // Supported != false keeps channels never checked (null) as well as confirmed ones.
            if (HideUnsupported) q = q.Where(v => v.Supported != false);
            // TextFilter decides the match of FilterText's terms across these fields; an empty
            // filter is left to TextFilter.
            q = q.Where(v => TextFilter.Matches(terms, v.Name, v.IdName, v.Value, v.Unit, v.Min, v.Max, v.Comment, v.Aliases, v.LocationText));
            // Sorting is applied last, over the filtered rows only.
            q = ApplySort(q);

            foreach (Variable v in q)
                ChannelRows.Add(v);
        }

        /// <summary>
        /// Probing needs the bus and a loaded set, and is refused while recording or while a check
        /// is already running.
        /// </summary>
        private bool CanCheckSupport => IsConnected && !IsRecording && !IsCheckingSupport && HasChannels;

        [ObservableProperty] private bool _isCheckingSupport;
        /// <summary>Persists the "Check supported" result between channel library opens.</summary>
        private readonly Dictionary<ushort, bool?> _supportMap = new Dictionary<ushort, bool?>();
        /// <summary>Current catalog section — refreshed on reconnect and on custom-cfg loads.</summary>
        private string _catalogSection = "";

        /// <summary>
        /// Asks the ECU about each distinct identifier once, stores the answers in _supportMap and
        /// on the loaded variables, and then rebuilds. Polling is paused for the probe and resumed
        /// afterwards, including when the probe fails.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCheckSupport))]
        private async Task CheckSupport()
        {
            LogPatchClient? client = ConnectionService.Instance.Client;
            if (client == null)
            {
                Post("Connect first — the support check asks the ECU itself which identifiers it implements.");
                return;
            }

            // DIDs (0x22), BMW SGBD identifiers and KWP local identifiers (0x21 <lid>) alike — each
            // distinct identifier is queried once.
            var didVars = new List<Variable>();
            var seen = new HashSet<int>();
            int kwpDynamicLids = 0;
            // The pool also covers the whole catalog section, not just the loaded channels, so the
            // library window gets answers for channels not yet loaded.
            IEnumerable<Variable> scanPool = _vars.Concat(string.IsNullOrEmpty(_catalogSection)
                ? Array.Empty<Variable>()
                : _meas.Get(_catalogSection));
            foreach (Variable v in scanPool)
            {
                if (v.KwpDynamicLid)
                {
                    kwpDynamicLids++; // read through the dynamic id, nothing to probe
                    continue;
                }
                // Only identifier-based sources are probed; any other source is skipped.
                if (v.Source != VarSource.Did && v.Source != VarSource.Sgbd && v.Source != VarSource.Kwp) continue;
                // The key keeps source and identifier apart: Did fits in 16 bits, so shifting the
                // source left by 17 cannot overlap it. Example: source value 1 with Did 0x0010
                // gives 0x20010, and value 2 with the same Did gives 0x40010.
                if (seen.Add(((int)v.Source << 17) | v.Did)) didVars.Add(v);
            }
            if (didVars.Count == 0)
            {
                Post(kwpDynamicLids > 0
                    ? "This ECU's channels are read through dynamic id F0 (ME7.8 family), which the "
                      + "support check can't test -- tick channels and watch for values instead."
                    : "No DID (0x22), BMW SGBD (sdid) or KWP local-id (0x21) channels are loaded to check.");
                return;
            }
            // The probe needs the bus: a running poll is stopped and resumed afterwards.
            bool reenablePolling = IsRunning;
            if (IsRunning) Stop();

            _probeCancel = false;
            IsCheckingSupport = true;
            Post($"Checking ECU support for {didVars.Count} identifier(s) — each is queried once (22 <DID> / 21 <lid>)…");
            // Resets the library window's progress to 0 of the total before the probe starts.
            _checkProgressSink?.Invoke(0, didVars.Count);

            Dictionary<ushort, bool?>? results = null;
            try
            {
                results = await Task.Run(() => client.ProbeDidSupport(
                    didVars,
                    (done, total) =>
                    {
                        // Progress is throttled: the window updates on every 8th identifier and
                        // the log on every 64th, plus the last. Example: with 100 identifiers the
                        // window updates at 8, 16 … 96 and 100, and the log at 64 and 100.
                        if (done % 8 == 0 || done == total)
                            RunOnUi(() =>
                            {
                                _checkProgressSink?.Invoke(done, total);
                                if (done % 64 == 0 || done == total)
                                    Post($"  probing {done} / {total}…");
                            });
                    },
                    () => _probeCancel,
                    300));
            }
            catch (Exception ex)
            {
                Post($"Support check failed: {ex.Message}");
            }
            finally
            {
                IsCheckingSupport = false;
            }

            // A failed probe leaves the support flags untouched but still restarts polling if it
            // had been running.
            if (results == null)
            {
                if (reenablePolling) ResumeLiveIfConnected();
                return;
            }

            // Answers are merged, so earlier results for identifiers not probed this time survive.
            foreach (KeyValuePair<ushort, bool?> kv in results) _supportMap[kv.Key] = kv.Value;

            int supported = 0, locked = 0, noReply = 0;
            // Handlers are detached while Supported is written, so one rebuild follows below
            // instead of one per variable.
            UnsubscribeVarEvents();
            foreach (Variable v in _vars)
            {
                if (v.Source != VarSource.Did && v.Source != VarSource.Sgbd && v.Source != VarSource.Kwp) continue;
                if (results.TryGetValue(v.Did, out bool? s)) v.Supported = s;
            }
            SubscribeVarEvents();
            // The counts are per identifier answered, not per channel: true is supported, false is
            // locked, null is no reply.
            foreach (KeyValuePair<ushort, bool?> kv in results)
            {
                if (kv.Value == true) supported++;
                else if (kv.Value == false) locked++;
                else noReply++;
            }

            // Nothing ticked yet: tick a confirmed-readable engine-speed channel.
            int already = 0;
            foreach (Variable v in _vars) if (v.Log) already++;
            // Auto-tick only when nothing is ticked and at least one identifier was confirmed; the
            // pick is limited to channels with Supported true.
            if (already == 0 && supported > 0)
            {
                Variable? pick = PickEngineRpm(_vars.Where(v => v.Supported == true).ToList());
                if (pick != null)
                {
                    pick.Log = true;
                    Post("Ticked \"" + pick.Name + "\" — engine speed, confirmed readable on this ECU.");
                }
            }

            // The rows are rebuilt before the series, so the grid reflects the new Supported flags
            // and any auto-tick.
            RebuildChannelRows();
            RebuildSeries();
            if (reenablePolling) ResumeLiveIfConnected();   // restart the poll we stopped above

            // The summary reports "[cancelled]" when the cancel flag was set during this run.
            PostGood($"ECU support — {supported} supported, {locked} not implemented (locked), {noReply} no-reply"
                + (_probeCancel ? "  [cancelled]" : "")
                + ". Tick \"Hide unsupported\" to show only what this ECU answers.");
        }

        /// <summary>Aborts the support probe at its next identifier boundary.</summary>
        [RelayCommand]
        private void CancelCheckSupport() => _probeCancel = true;

        /// <summary>
        /// Lower-cases the name and looks for any keyword as a substring. Example: "Engine speed
        /// counter" contains "counter", so it counts as diagnostic.
        /// </summary>
        private static bool IsDiagnosticChannel(Variable v)
        {
            string lower = (v.Name ?? "").ToLowerInvariant();
            foreach (string kw in DiagnosticKeywords)
                if (lower.Contains(kw, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Every keyword is lower case, because it is compared with the lower-cased name.
        /// </summary>
        private static readonly string[] DiagnosticKeywords =
        {
            "correction", "diagnos", "signalrauschen", "leak-range", "leak range", "leakage", "egr-cool",
            "egr-küh", "egr-kueh", "cooler-", "widerstandskoeff", "trigger", "odometer", "counter",
            "adaption", "adaptation", "enprellzeit", "quick-check", "modellierungsfehler", "einspritzmassenfehler",
            "number of", "dämpfungs", "dampfungs", "ratio intermediate",
        };

        /// <summary>First non-diagnostic, not-unsupported channel explicitly in an RPM-family unit —
        /// unit-verified, so a channel whose name merely *contains* "engine speed" but whose unit is
        /// something else is never picked.</summary>
        private static Variable? PickEngineRpm(List<Variable> vars)
        {
            // The unit must equal an RpmUnits entry after trimming, ignoring case: " RPM "
            // qualifies, "%" does not. Channels known to be unsupported are excluded, and
            // unchecked ones (null) stay in.
            var pool = vars.Where(v => v.Supported != false && !IsDiagnosticChannel(v)
                                       && RpmUnits.Contains((v.Unit ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
                           .ToList();
            // An empty pool gives null, and callers then leave nothing ticked.
            if (pool.Count == 0) return null;

            // Prefer the canonical engine-speed identifiers (Epm_nEng / IDE00021) over a looser
            // name-only substring match.
            return pool.FirstOrDefault(v => (v.IdName ?? "").StartsWith("Epm_nEng", StringComparison.OrdinalIgnoreCase))
                   ?? pool.FirstOrDefault(v => string.Equals((v.IdName ?? "").Trim(), "IDE00021", StringComparison.OrdinalIgnoreCase))
                   ?? pool.FirstOrDefault(v => (v.Name ?? "").Contains("engine speed", StringComparison.OrdinalIgnoreCase))
                   ?? pool.FirstOrDefault(v => (v.Name ?? "").Contains("engine rpm", StringComparison.OrdinalIgnoreCase))
                   ?? pool[0];
        }

        /// <summary>
        /// Compared whole, never as substrings, so "/min" matches only a unit that is exactly
        /// "/min".
        /// </summary>
        private static readonly string[] RpmUnits = { "rpm", "1/min", "min-1", "min^-1", "u/min", "upm", "r/min", "/min" };

        /// <summary>Key for the remembered config: part number, else identity key, else catalog section.</summary>
        private string FamilyKey()
        {
            // Example: no part number and no identity key gives the catalog section name; all
            // three empty give "", and callers then remember nothing.
            if (!string.IsNullOrEmpty(_ecuPartNumber)) return _ecuPartNumber;
            if (_identity != null && !string.IsNullOrEmpty(_identity.BestKey)) return _identity.BestKey;
            return string.IsNullOrEmpty(_catalogSection) ? "" : _catalogSection;
        }

        // ---------------- Channel library window ---------------

        /// <summary>Channel picker: per-channel tick list over the full catalog section, carrying the
        /// current ticks and support results; in editor mode it also opens the last cfg.</summary>
        public ChannelLibraryViewModel CreateChannelLibrary(bool editor = false)
        {
            // Without a usable catalog only editor mode opens, with no rows; the non-editor case
            // posts a hint and returns null.
            bool hasCatalog = !string.IsNullOrEmpty(_catalogSection) && _meas.SectionCount(_catalogSection) > 0;
            if (!hasCatalog && !editor)
            {
                Post("No channel library for this ECU yet — connect first so its channels can be resolved from its own identity.");
                return null!;
            }
            // Ticks are keyed with TickKey, the same key TryLoadCfgFile uses, so the window can
            // match them to catalog rows.
            var ticked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Variable v in _vars)
                if (v.Log && v.Name != null) ticked.Add(ChannelLibraryViewModel.TickKey(v));
            IEnumerable<Variable> rows = hasCatalog ? _meas.Get(_catalogSection) : Enumerable.Empty<Variable>();
            var lib = new ChannelLibraryViewModel(_meas, hasCatalog ? _catalogSection : "", rows, ticked, editor ? _lastOpenedCfgPath : null)
            {
                IsEditor = editor,
            };
            // Earlier probe answers are passed along, so the window shows them without re-probing.
            lib.ApplySupport(_supportMap);
            // The support check is only offered while connected, idle and with channels loaded.
            if (IsConnected && !IsRecording && HasChannels)
            {
                // The window's check runs this view model's CheckSupport command with the window's
                // progress sink attached, then returns a copy of the merged map so later changes
                // don't alter it.
                lib.CheckSupportAsync = async progress =>
                {
                    _checkProgressSink = progress;
                    try { await CheckSupportCommand.ExecuteAsync(null); }
                    finally { _checkProgressSink = null; }
                    return new Dictionary<ushort, bool?>(_supportMap);
                };
                lib.CancelCheck = () => _probeCancel = true;
            }
            return lib;
        }

        /// <summary>Applies whatever the library window left ticked (Apply Log Config).</summary>
        public void ApplyChannelLibrary(ChannelLibraryViewModel lib)
        {
            // AllChannels is the full list with Log set per tick. With a CfgPath it loads as a cfg
            // and is remembered; otherwise it loads as a catalog selection.
            List<Variable> chosen = lib.AllChannels;
            int ticked = lib.TickedCount;
            // A section chosen in the window replaces the current one; an empty name keeps it.
            if (!string.IsNullOrEmpty(lib.SectionName)) _catalogSection = lib.SectionName;
            if (lib.CfgPath != null)
            {
                _lastOpenedCfgPath = lib.CfgPath;
                LoadVars(chosen, $"'{Path.GetFileName(lib.CfgPath)}' ({ticked} channel(s))", fromCfg: true);
                string famKey = FamilyKey();
                if (famKey.Length > 0) RememberCfg(famKey, lib.CfgPath);
            }
            else
            {
                LoadVars(chosen, $"catalog section '{_catalogSection}' ({chosen.Count} channel(s)), {ticked} ticked");
            }
            Post($"Channel list applied: {ticked} of {chosen.Count} channel(s) ticked to log.");
            ResumeLiveIfConnected();
        }

        public void SortByColumn(string column)
        {
            // The same column toggles direction; a new column starts ascending.
            if (_sortColumn == column) _sortDescending = !_sortDescending;
            else { _sortColumn = column; _sortDescending = false; }
            RebuildChannelRows();
        }

        private IEnumerable<Variable> ApplySort(IEnumerable<Variable> rows)
        {
            // An unknown or unset column leaves the rows in list order. Min and Max are strings
            // parsed as numbers; the other keys compare as text or by Cur.
            Func<Variable, IComparable>? key = _sortColumn switch
            {
                "Name" => v => v.Name ?? "",
                "Value" => v => v.Cur,
                "Unit" => v => v.Unit ?? "",
                "Min" => v => NumOrNegInf(v.Min),
                "Max" => v => NumOrNegInf(v.Max),
                "Comment" => v => v.Comment ?? "",
                "Firmware" => v => v.IdName ?? "",
                _ => null,
            };
            if (key == null) return rows;
            return _sortDescending ? rows.OrderByDescending(key) : rows.OrderBy(key);
        }

        /// <summary>
        /// Example: "12.5" sorts as 12.5, while "" or non-numeric text sorts as negative infinity,
        /// first when ascending.
        /// </summary>
        private static double NumOrNegInf(string s) =>
            double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : double.NegativeInfinity;

        /// <summary>
        /// Reads ConnectionService directly rather than IsConnected, with the same result.
        /// </summary>
        private bool CanStart => !IsRunning && LoggedCount > 0 && ConnectionService.Instance.IsConnected;

        [RelayCommand(CanExecute = nameof(CanStart))]
        private void Start()
        {
            LogPatchClient? client = ConnectionService.Instance.Client;
            if (client == null) { Post("Not connected."); return; }

            // Drop RAM channels on BMW — LoadVars strips too, this catches a RAM selection that
            // was applied without passing through it.
            if (BmwSession() && _vars.Any(BmwRamGuard.IsRam))
            {
                // Marking the set as RAM-bearing keeps RememberCfg from storing the cfg it came
                // from.
                _lastCfgHadRam = true;
                UnsubscribeVarEvents();
                _vars = StripBmwRam(_vars, out _);
                SubscribeVarEvents();
                RebuildSeries();
                RebuildChannelRows();
                HasChannels = _vars.Count > 0;
            }
            // Stripping can leave nothing ticked, in which case polling does not start.
            if (LoggedCount == 0)
            {
                Post("No channels ticked to log -- tick at least one in the grid.");
                return;
            }

            // Reset so the first failure of this run is reported.
            _lastReadOk = null;
            _pollCts = new CancellationTokenSource();
            CancellationToken ct = _pollCts.Token;
            // Claims live polling under LiveOwnerName before the worker starts; Stop releases it.
            ConnectionService.Instance.ClaimLive(LiveOwnerName);
            // The worker gets the client captured here, so a later client change doesn't affect
            // this run.
            _pollTask = Task.Run(() => PollLoopAsync(client, ct), ct);
            IsRunning = true;
            StatusText = "Running.";
        }

        /// <summary>Gauge dash over all ticked channels, instead of the charts.</summary>
        [RelayCommand]
        private void ShowDash() => DashMode = true;
        [RelayCommand]
        private void ShowList() => DashMode = false;

        /// <summary>Height of the log pane, collapsed or expanded.</summary>
        public double LogPaneHeight => LogExpanded ? 340 : 38;

        /// <summary>Collapse toggle on the setup block (it also collapses on Start).</summary>
        [RelayCommand]
        private void ToggleSetup() => SetupExpanded = !SetupExpanded;
        /// <summary>The log section toggle — paired with LogPaneHeight above.</summary>
        [RelayCommand]
        private void ToggleLog() => LogExpanded = !LogExpanded;

        /// <summary>Another job wants the adapter — yield at once: cancel the poll, stop on the UI
        /// thread, and (off the UI thread) give the worker up to <paramref name="waitMs"/> to finish
        /// its current frame.</summary>
        private void OnBusWanted(string reason, int waitMs)
        {
            // Both handles are read first, so a concurrent Stop nulling _pollCts doesn't affect
            // this call; when not running it returns at once.
            CancellationTokenSource? cts = _pollCts;
            Task? poll = _pollTask;
            if (!IsRunning || cts == null) return;
            // Cancels at once from whatever thread calls, so the worker stops at its next check or
            // during its delay.
            try { cts.Cancel(); } catch { }
            RunOnUi(() =>
            {
                if (!IsRunning) return;
                Post("Logging stopped: " + reason + " needs the bus. Start logging again when it has finished.");
                Stop();
            });
            // Waits only off the UI thread: the loop awaits UI dispatcher calls, so blocking that
            // thread would only run out the timeout.
            if (poll != null && !Dispatcher.UIThread.CheckAccess())
                try { poll.Wait(waitMs); } catch { }
        }

        private bool CanStop => IsRunning;

        [RelayCommand(CanExecute = nameof(CanStop))]
        private void Stop()
        {
            // Doesn't wait for the worker; cancelling the token ends its delay and its loop.
            // Recording stops together with polling.
            _pollCts?.Cancel();
            _pollCts = null;
            if (IsRunning) { IsRunning = false; StatusText = "Stopped."; }
            if (IsRecording) StopRecordingInternal("Stopped.");
            ConnectionService.Instance.ReleaseLive(LiveOwnerName);
            EndDemoIfActive();
        }

        /// <summary>
        /// Recording is refused while the demo flag is set.
        /// </summary>
        private bool CanRecord => !IsRecording && LoggedCount > 0 && ConnectionService.Instance.IsConnected && !_demoActive;

        [RelayCommand(CanExecute = nameof(CanRecord))]
        private void StartRecording()
        {
            if (LoggedCount == 0) { Post("Tick at least one channel to log first."); return; }
            string csvPath = CsvPath;
            string? savedFolder = LogPathService.Load();
            string target;
            // CsvPath naming an existing folder gets a generated name inside it. An empty CsvPath
            // uses the saved log folder, or a bare generated name when there is none. Anything
            // else is taken as the file path.
            if (!string.IsNullOrWhiteSpace(csvPath) && Directory.Exists(csvPath))
                target = Path.Combine(csvPath, DefaultCsvName());
            else if (string.IsNullOrWhiteSpace(csvPath))
                // No explicit path typed — use the saved default log folder when there is one.
                target = string.IsNullOrWhiteSpace(savedFolder)
                    ? DefaultCsvName()
                    : Path.Combine(savedFolder, DefaultCsvName());
            else
                target = csvPath;
            // A relative path keeps only its file name under DefaultDirectory. Example:
            // "logs/run.csv" becomes DefaultDirectory/run.csv; with no default directory it
            // resolves against the working directory.
            if (!Path.IsPathRooted(target))
            {
                string baseDir = LogPathService.DefaultDirectory();
                target = string.IsNullOrEmpty(baseDir) ? Path.GetFullPath(target) : Path.Combine(baseDir, Path.GetFileName(target));
            }
            try
            {
                string? dir = Path.GetDirectoryName(Path.GetFullPath(target));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // append: false overwrites an existing file of the same name.
                _csv = new StreamWriter(target, append: false) { AutoFlush = true };
                // The counters are reset, so the header is written again for the new file.
                _csvVars = null;
                _rowCount = 0;
                RecordedRows = 0;
                _lastWrittenCsvPath = target;
                _recordSw = Stopwatch.StartNew();
                IsRecording = true;
                Post("Recording to " + target);
                // Starting a recording also starts polling when it isn't running, so rows begin
                // with the next good frame.
                if (!IsRunning) Start();
                EmailRecordedLogCommand.NotifyCanExecuteChanged();
            }
            catch (Exception ex)
            {
                // A failure opening the file leaves IsRecording false, and polling is not started.
                Post("Could not start recording: " + ex.Message);
            }
        }

        private bool CanStopRecording => IsRecording;

        [RelayCommand(CanExecute = nameof(CanStopRecording))]
        private void StopRecording() => StopRecordingInternal();

        private void StopRecordingInternal(string? reason = null)
        {
            // A second call finds _csv null and only re-posts the summary.
            if (_csv != null)
            {
                try { _csv.Dispose(); } catch { }
                _csv = null;
            }
            // The summary reports rows from _rowCount, which StartRecording reset.
            bool hadRows = _rowCount > 0;
            IsRecording = false;
            string csvSummary = hadRows
                ? $"Recording stopped: {_rowCount} row(s) written to {_lastWrittenCsvPath}."
                : "Recording stopped: 0 rows captured.";
            Post(reason != null ? csvSummary + " (" + reason + ")" : csvSummary);
            EmailRecordedLogCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Also requires that the file still exists on disk.
        /// </summary>
        private bool CanEmailRecordedLog => _lastWrittenCsvPath != null && File.Exists(_lastWrittenCsvPath);

        [RelayCommand(CanExecute = nameof(CanEmailRecordedLog))]
        private void EmailRecordedLog()
        {
            PlatformLauncher.ShareFile(_lastWrittenCsvPath!, "J2534RamLogger recording — " + Path.GetFileName(_lastWrittenCsvPath));
        }

        private string DefaultCsvName()
        {
            // Names have the form key_yyyyMMdd_HHmmss.csv in local time; the key is the part
            // number, else the identity key, else "log".
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string core = SanitizeFileNamePart(_ecuPartNumber);
            if (core.Length == 0 && _identity != null)
                core = SanitizeFileNamePart(_identity.BestKey);
            return (core.Length > 0 ? core + "_" + ts : "log_" + ts) + ".csv";
        }

        private static string SanitizeFileNamePart(string? s)
        {
            // Trims the text and replaces each invalid file-name character with '_'; example:
            // "AB/12" gives "AB_12".
            if (string.IsNullOrWhiteSpace(s)) return "";
            char[] chars = s.Trim().ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }

        // ---------------- Poll loop (worker thread) ----------------

        private async Task PollLoopAsync(LogPatchClient client, CancellationToken ct)
        {
            // Each iteration copies the logged channels on the UI thread, reads them, then applies
            // values and chart points on the UI thread. It then writes a CSV row, marks rejected
            // identifiers, tracks silent polls and waits TickInterval. Leaving without
            // cancellation (connection lost or a crash) switches the UI to stopped.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Connection loss reported elsewhere ends the loop here without cancellation,
                    // which triggers the stopped state below.
                    if (!ConnectionService.Instance.IsConnected) break;

                    // The copy is taken because the UI thread rebuilds _seriesByVar whenever ticks
                    // change; this iteration uses the copy throughout.
                    List<KeyValuePair<Variable, PlotSeries>> items = await Dispatcher.UIThread.InvokeAsync(() => _seriesByVar.ToList());
                    var loggedVars = items.Select(kv => kv.Key).ToList();

                    // With nothing logged the iteration only ticks and waits; the failure counters
                    // are left alone.
                    if (loggedVars.Count > 0)
                    {
                        List<Variable>? order = null;
                        uint[]? raws = null;
                        bool ok = false;
                        try
                        {
                            // ReadRaw fills order and raws at matching positions; order may differ
                            // from loggedVars.
                            ok = client.ReadRaw(loggedVars, ref order, ref raws, 500);
                        }
                        catch (Exception ex)
                        {
                            ok = false;
                            // A read cut short by Stop or Disconnect ends the loop quietly; a
                            // vanished interface marks the connection lost and leaves the loop;
                            // any other exception counts as a failed read.
                            if (ct.IsCancellationRequested) break;
                            if (LogPatchClient.IsInterfaceGone(ex))
                            {
                                ConnectionService.Instance.MarkDisconnected(
                                    client.DoIpActive || client.IsBmwEnet
                                        ? "the Ethernet link to the car dropped"
                                        : "the J2534 / USB interface was removed");
                                break;
                            }
                        }

                        if (ok && order != null && raws != null)
                        {
                            // Values and chart points are applied together and awaited, so the CSV
                            // row below sees this frame's Cur values.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                for (int i = 0; i < order.Count; i++)
                                {
                                    // VAG measuring blocks deliver computed physical values; use them when present.
                                    double phys = double.NaN;
                                    // VagPhys is read under its own lock; a missing entry leaves
                                    // NaN, so the raw value is converted instead.
                                    if (client.VagBlocks)
                                        lock (client.VagPhys)
                                            if (!client.VagPhys.TryGetValue(order[i], out phys)) phys = double.NaN;
                                    if (!double.IsNaN(phys)) order[i].UpdatePhys(phys, raws[i]);
                                    else order[i].Update(raws[i]);
                                }
                                // Every logged series gets a point; a channel absent from order
                                // repeats its last Cur.
                                foreach (KeyValuePair<Variable, PlotSeries> kv in items)
                                    kv.Value.Add(kv.Key.Cur);
                            });
                            LiveKeepAlive.NoteFrame(IsRecording);
                            // Written from the worker thread; the header and every row use loggedVars
                            // from the first recorded frame.
                            if (IsRecording && _recordSw != null)
                                WriteCsvFrame(_recordSw.ElapsedMilliseconds, loggedVars);
                        }
                        else if (_lastReadOk != false)
                        {
                            string why = client.LastNrc != null
                                ? $"Read failing -- the ECU refused the ticked channel(s): {client.LastNrc}."
                                  + (_channelsFromCfg ? " The loaded cfg may not match this ECU." : "")
                                  + (ConnectionService.Instance.ActiveKwpPreset is { Make: Make.Vag } kp && kp.IsKwpKline
                                      ? " This ECU's KWP session answered the identification reads but did not serve this measuring block. It also answers KW1281 at address 0x01, which this adapter cannot run: try Advanced (RAM) logging, or a USB K-line cable for blocks."
                                      : "")
                                : _channelsFromCfg
                                    ? "Loaded cfg does not match current ECU -- no response from any ticked channel."
                                    : "Read failing -- no response from the ECU for the ticked channels.";
                            PostError(why);
                        }

                        // A change of outcome updates _lastReadOk; only a switch from failure back
                        // to success posts "Read recovered.".
                        if (_lastReadOk != ok)
                        {
                            if (ok && _lastReadOk == false) PostGood("Read recovered.");
                            _lastReadOk = ok;
                        }

                        // Identifiers the ECU rejected this poll are marked unsupported and unticked
                        // so the poll stops re-driving them and the Log says why.
                        ushort[]? dead = client.DrainNewlyUnsupportedDids();
                        if (dead != null && dead.Length > 0)
                        {
                            var deadSet = new HashSet<ushort>(dead);
                            RunOnUi(() =>
                            {
                                int marked = 0;
                                foreach (Variable v in _vars)
                                {
                                    if ((v.Source == VarSource.Did || v.Source == VarSource.Sgbd || v.Source == VarSource.Kwp)
                                        && deadSet.Contains(v.Did) && v.Supported != false)
                                    { v.Supported = false; v.Log = false; marked++; }
                                }
                                if (marked > 0)
                                {
                                    RebuildSeries();
                                    RebuildChannelRows();
                                    Post($"{marked} channel(s) rejected by this ECU (NRC 0x31 — not implemented); unticked so they stop being polled.");
                                }
                            });
                        }
                        // Silence-only reads (no value, no NRC) for several polls in a row while channels
                        // are ticked: treat the device as gone.
                        if (ok || client.LastNrc != null)
                        {
                            _consecutiveReadFailures = 0;
                        }
                        else if (++_consecutiveReadFailures >= NoResponseDisconnectThreshold)
                        {
                            _consecutiveReadFailures = 0;
                            ConnectionService.Instance.MarkDisconnected("no response from the device for 5s");
                        }
                    }

                    LiveKeepAlive.NoteIteration();
                    RunOnUi(() => Tick++);
                    // The delay honours the token, so Stop ends the wait with
                    // OperationCanceledException, which is caught below.
                    await Task.Delay(TickInterval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                PostError("Poll loop crashed: " + ex.Message);
            }
            // Reached after a break or a crash; a cancelled loop has already been stopped by
            // whoever cancelled it.
            if (!ct.IsCancellationRequested)
                RunOnUi(() =>
                {
                    IsRunning = false;
                    StatusText = "Stopped -- connection lost";
                    Post("Poll stopped: connection was lost.");
                    if (IsRecording) StopRecordingInternal("connection lost");
                });
        }

        private void WriteCsvFrame(long ms, List<Variable> vars)
        {
            // Nothing to do when recording stopped between the read and this call.
            if (_csv == null) return;
            try
            {
                if (_csvVars == null)
                {
                    var header = new StringBuilder("time_ms");
                    foreach (Variable v in vars)
                    {
                        // CR, LF and commas in a name become spaces before CsvUtil.F, and the unit
                        // is appended in brackets. Example: "Speed, engine" with unit "rpm" gives
                        // "Speed  engine [rpm]".
                        string name = (v.Name ?? "").Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Trim();
                        string unit = string.IsNullOrEmpty(v.Unit) ? "" : " [" + v.Unit + "]";
                        header.Append(',').Append(CsvUtil.F(name + unit));
                    }
                    _csv.WriteLine(header.ToString());
                    // The second header line is written only when at least one channel has a
                    // Comment or an IdName.
                    if (vars.Any(v => !string.IsNullOrEmpty(v.Comment) || !string.IsNullOrEmpty(v.IdName)))
                    {
                        // Second header line: firmware id and description per channel.
                        var cmt = new StringBuilder("TIME");
                        foreach (Variable v in vars)
                        {
                            string desc = (v.Comment ?? "").Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Trim();
                            string fw = (v.IdName ?? "").Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Trim();
                            // Example: IdName "X1" with Comment "boost" gives "X1 — boost"; when
                            // only one of them is set, it appears alone.
                            if (fw.Length > 0) desc = desc.Length > 0 ? fw + " — " + desc : fw;
                            cmt.Append(',').Append(CsvUtil.F(desc));
                        }
                        _csv.WriteLine(cmt.ToString());
                    }
                    _csvVars = vars;
                }
                // time_ms is milliseconds since StartRecording; values use invariant "G"
                // formatting, so the decimal separator is always '.'.
                var row = new StringBuilder(ms.ToString(CultureInfo.InvariantCulture));
                foreach (Variable v in _csvVars)
                    row.Append(',').Append(CsvUtil.F(v.Cur.ToString("G", CultureInfo.InvariantCulture)));
                _csv.WriteLine(row.ToString());
                _rowCount++;
                int rows = _rowCount;
                // The local copy fixes the count that the queued UI update will show.
                RunOnUi(() => RecordedRows = rows);
            }
            catch (Exception ex)
            {
                // Any write failure stops the recording on the UI thread; polling keeps running.
                RunOnUi(() =>
                {
                    Post("CSV write failed: " + ex.Message);
                    StopRecordingInternal("write error");
                });
            }
        }

        private void RunOnUi(Action a)
        {
            // Runs inline on the UI thread, otherwise queues without waiting, so a caller on the
            // worker continues before the action runs.
            if (Dispatcher.UIThread.CheckAccess()) a();
            else Dispatcher.UIThread.Post(a);
        }

        public bool ShowDemo => false;

        [RelayCommand]
        private void StartDemo() { }

        private void EndDemoIfActive() { }

        // ---------------- Property change hooks ----------------

        partial void OnHasChannelsChanged(bool value) => CheckSupportCommand.NotifyCanExecuteChanged();

        partial void OnFilterTextChanged(string value) => RebuildChannelRows();

        partial void OnHideUnsupportedChanged(bool value) => RebuildChannelRows();

        partial void OnLoggedCountChanged(int value) => StartCommand.NotifyCanExecuteChanged();

        /// <summary>
        /// Running registers OnBusWanted and the activity-feed snapshot, and stopping unregisters
        /// them. Starting also collapses the setup block and switches to the dash.
        /// </summary>
        partial void OnIsRunningChanged(bool value)
        {
            LiveKeepAlive.Set(LiveOwnerName, value);
            if (value) BusPollers.Register(OnBusWanted);
            else BusPollers.Unregister(OnBusWanted);
            LiveActivityFeed.Set(LiveOwnerName, value,
                () => LiveActivityFeed.Snapshot(DashRows, IsRecording, RecordedRows, StatusText));
            if (value)
            {
                SetupExpanded = false;
                DashMode = true;
            }
            OnPropertyChanged(nameof(ShowDemo));
            StartCommand.NotifyCanExecuteChanged();
            StopCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Recording state changes flip which of the start and stop recording commands is enabled.
        /// </summary>
        partial void OnIsRecordingChanged(bool value)
        {
            PlatformLauncher.Haptic(value ? PlatformLauncher.HapticKind.RecordStart : PlatformLauncher.HapticKind.RecordStop);
            StartRecordingCommand.NotifyCanExecuteChanged();
            StopRecordingCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Connect/Disconnect CanExecute and the hint texts all read IsConnecting.
        /// </summary>
        partial void OnIsConnectingChanged(bool value)
        {
            ConnectCommand.NotifyCanExecuteChanged();
            DisconnectCommand.NotifyCanExecuteChanged();
            NotifyHints();
        }

        partial void OnIsResolvingChanged(bool value) => RescanCommand.NotifyCanExecuteChanged();

        /// <summary>
        /// A non-null pick in the family list is applied at once; the null set by
        /// ShowKwpFamilyChoices does nothing.
        /// </summary>
        partial void OnSelectedKwpFamilyChanged(KwpFamilyChoice? value)
        {
            if (value != null) ChooseKwpFamily(value);
        }

        partial void OnIsCheckingSupportChanged(bool value) => CheckSupportCommand.NotifyCanExecuteChanged();

        /// <summary>
        /// LogPaneHeight is computed from LogExpanded, so it is raised here.
        /// </summary>
        partial void OnLogExpandedChanged(bool value) => OnPropertyChanged(nameof(LogPaneHeight));
    }
}
