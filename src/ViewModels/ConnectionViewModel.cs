/*
 * Holds the connection screen's choices (device, link route, CAN identifiers and bit rate, K-line
 * preset, ENET and DoIP hosts and targets) and copies all of them into the shared
 * ConnectionService whenever one changes, so the service always mirrors the screen. The change
 * handlers keep the four route flags mutually exclusive, and IsGenericJ2534 reads true when none
 * of them is set. Two UI-thread timers fire every two seconds. One probes the wired Ethernet
 * adapter and reconciles the device list against a fresh enumeration; the other reads battery
 * voltage from the connected client. Both run their slow work on the thread pool and post the
 * result back. The progress bar and status card are computed from service state and re-raised
 * whenever the service reports a matching property change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534.Logger;
using J2534RamLogger.Avalonia.Services;
using System.Linq;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// Step 1: pick a J2534 device + bit rate and connect. Drives the shared
/// <see cref="ConnectionService"/> singleton.
/// </summary>
public sealed partial class ConnectionViewModel : ViewModelBase
{
    /// <summary>
    /// Session service singleton basically
    /// </summary>
    private static ConnectionService Svc => ConnectionService.Instance;

    /// <summary>
    /// Whether the ENET option is shown.
    /// </summary>
    public bool ShowEnetOption => AppPlatform.IsBmw;

    /// <summary>
    /// UDS over DoIP visibility
    /// </summary>
    public bool ShowDoIpOption => !AppPlatform.IsBmw;

    /// <summary>
    /// DoIP goes through the selected adapter to the car's Ethernet instead of over a direct cable.
    /// </summary>
    public bool DoIpViaAdapter => SelectedDevice?.ReachesCarEthernet == true;

    /// <summary>
    /// Each [ObservableProperty] field below generates a public property. Where an On…Changed
    /// partial method exists further down, that method re-raises the derived properties and calls
    /// PushConnectSettingsToService.
    /// </summary>
    [ObservableProperty]
    private DeviceInfo? _selectedDevice;
    [ObservableProperty]
    private string _selectedBaud;
    [ObservableProperty]
    private bool _is29Bit;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private bool _useEnet;
    [ObservableProperty]
    private bool _useDoIp;

    // ---- The direct-cable entry ------------------------------------------
    private DeviceInfo? _directEntry;
    /// <summary>
    /// The most recent wired Ethernet probe result, or null before the first probe finishes.
    /// DirectEntryName, DirectEntryWanted, DoIpLinkSummary and ApplyCableDefault all read it.
    /// </summary>
    private WiredEthernet.Snapshot? _wired;
    private global::Avalonia.Threading.DispatcherTimer? _wiredTimer;
    /// <summary>
    /// Set when a probe is started and cleared in the posted UI callback, so a slow probe never
    /// overlaps the next timer tick.
    /// </summary>
    private volatile bool _wiredProbeInFlight;

    /// <summary>
    /// Label for the direct-cable entry, reflecting the state of the wired Ethernet adapter.
    /// </summary>
    private string DirectEntryName()
    {
        // Without a known snapshot the label stays generic. Otherwise each adapter state gets its
        // own wording, and only the Ready state includes the chosen IP.
        if (_wired is null || !_wired.Known)
        {
            return "This computer's Ethernet (direct cable)";
        }
        return _wired.State switch
        {
            WiredEthernet.State.NoAddress => "Direct Ethernet cable — link up, no IP yet",
            WiredEthernet.State.Ready => $"Direct Ethernet cable — ready ({_wired.Best!.Ip})",
            _ => "Direct Ethernet cable — adapter found, no link from the car",
        };
    }

    /// <summary>
    /// The direct-cable entry is offered only while DoIP is the route. With a snapshot, it is
    /// wanted when the state is unknown or any adapter is present. Before the first probe, it is
    /// wanted on every OS except iOS and macOS.
    /// </summary>
    private bool DirectEntryWanted => UseDoIp && (_wired is not null
        ? (!_wired.Known || _wired.State != WiredEthernet.State.None)
        : !OperatingSystem.IsIOS() && !OperatingSystem.IsMacOS());

    private void SyncDirectEthernetEntry()
    {
        // When the entry is no longer wanted it is removed. If it was the selection, the first
        // remaining device takes its place (null when the list is empty).
        if (!DirectEntryWanted)
        {
            if (_directEntry is null)
            {
                return;
            }
            var wasSelected = SelectedDevice == _directEntry;
            Devices.Remove(_directEntry);
            _directEntry = null;
            if (wasSelected)
            {
                SelectedDevice = Devices.FirstOrDefault();
            }
            return;
        }

        var name = DirectEntryName();
        // Nothing to do when the label has not changed and the same instance is still in the list.
        // This keeps the two-second probe from churning the list.
        if (_directEntry is not null && _directEntry.Name == name && Devices.Contains(_directEntry))
        {
            return;
        }

        // The entry has an empty Identifier and ReachesCarEthernet false. Selecting it therefore
        // makes DoIpViaAdapter false, so DoIP goes over this machine's own cable.
        var entry = new DeviceInfo
        {
            Name = name,
            Identifier = string.Empty,
            ReachesCarEthernet = false,
        };
        // Focus and position are read from the old instance before it is replaced. A new label
        // then swaps in at the same index, and the selection follows it to the new object.
        var wasFocused = _directEntry is not null && SelectedDevice == _directEntry;
        var pos = _directEntry is not null ? Devices.IndexOf(_directEntry) : -1;
        if (pos >= 0)
        {
            Devices[pos] = entry;
        }
        else
        {
            Devices.Add(entry);
        }
        _directEntry = entry;
        if (wasFocused)
        {
            SelectedDevice = entry;
        }
    }

    // ---- Hotplug reconciliation -------------------------------------------
    private HashSet<string> _enumeratedIds = new();

    /// <summary>
    /// Runs on every wired-probe tick. It removes previously enumerated devices that disappeared
    /// and inserts newly enumerated ones, so hotplug shows up without a manual refresh.
    /// </summary>
    private void ReconcileEnumeratedDevices()
    {
        // The list is left alone during a connection or a busy command, so it cannot change under
        // a running operation.
        if (IsConnected || IsBusy)
        {
            return;
        }
        IReadOnlyList<DeviceInfo> now;
        try
        {
            // An enumeration failure skips this tick entirely, and _enumeratedIds keeps its old
            // baseline for the next attempt.
            now = Svc.EnumerateDevices();
        }
        catch
        {
            return;
        }

        var nowIds = new HashSet<string>(now.Select(d => d.Identifier));

        // Only devices that were in the last enumeration and are now missing get removed. The
        // direct entry and wireless-scan additions are never in _enumeratedIds, so they survive.
        // ToList takes a snapshot because the collection is modified inside the loop.
        foreach (var d in Devices.Where(d => d != _directEntry
                                             && _enumeratedIds.Contains(d.Identifier)
                                             && !nowIds.Contains(d.Identifier)).ToList())
        {
            var wasFocused = SelectedDevice == d;
            Devices.Remove(d);
            Post($"No longer reachable: {d.Name}.");
            if (wasFocused)
            {
                SelectedDevice = Devices.FirstOrDefault();
            }
        }

        // pos follows the order of the fresh enumeration, so a new device lands near its
        // enumeration position. For example, with now = [A, B, C] and Devices = [A, X], A bumps
        // pos to 1, B is inserted at 1, and C is inserted at 2, giving [A, B, C, X]. Math.Min
        // clamps the index to the list length.
        var pos = 0;
        foreach (var d in now)
        {
            if (Devices.Any(x => x.Identifier == d.Identifier))
            {
                pos++;
                continue;
            }
            Devices.Insert(Math.Min(pos++, Devices.Count), d);
            Post($"Reachable now: {d.Name}.");

            // A new device is auto-selected when nothing is selected and no wired adapter is
            // known. Otherwise it is selected only if it was the last-used device, the direct
            // entry is not selected, and the current pick is not already the last-used one.
            if (SelectedDevice is null
                && (_wired is null || _wired.State == WiredEthernet.State.None))
            {
                SelectedDevice = d;
            }
            else if (LastDeviceStore.IsLast(d) && SelectedDevice != _directEntry
                && (SelectedDevice is null || !LastDeviceStore.IsLast(SelectedDevice)))
            {
                SelectedDevice = d;
            }
        }

        // The fresh ID set becomes the baseline that the next tick compares against.
        _enumeratedIds = nowIds;
    }

    /// <summary>
    /// When a wired Ethernet adapter is plugged in or removed while nothing is connected, switches the default route to match.
    /// </summary>
    private void ApplyCableDefault(WiredEthernet.Snapshot? before, WiredEthernet.Snapshot now)
    {
        // Only acts while idle and only when the new probe is known. This avoids flipping the
        // route in the middle of a session or on an inconclusive probe.
        if (IsConnected || IsBusy || !now.Known)
        {
            return;
        }
        // A null or unknown previous snapshot counts as "no cable". So if an adapter is already
        // present at startup, the first probe switches to the cable route.
        var wasCable = before is { Known: true } && before.State != WiredEthernet.State.None;
        var isCable = now.State != WiredEthernet.State.None;

        if (isCable && !wasCable)
        {
            // On the ENET platform, setting UseEnet clears the other routes through
            // OnUseEnetChanged. Elsewhere DoIP is turned on, and the direct entry is synced and
            // selected so the cable route is ready to connect.
            if (ShowEnetOption)
            {
                UseEnet = true;
            }
            else if (ShowDoIpOption)
            {
                UseDoIp = true;
                SyncDirectEthernetEntry();
                if (_directEntry is not null)
                {
                    SelectedDevice = _directEntry;
                }
            }
            Post($"Ethernet adapter plugged in ({now.Describe()}) -- switched to the direct cable.");
            return;
        }

        if (!isCable && wasCable)
        {
            // When the cable is pulled while ENET is active, the route falls back to D-CAN. This
            // happens only if devices exist and the build is not restricted to Ethernet.
            // OnUseBmwDCanChanged then clears UseEnet.
            if (UseEnet && ShowEnetOption && Devices.Count > 0 && !FeatureGate.RestrictToEthernetOnly)
            {
                UseBmwDCan = true;
            }
            if (SelectedDevice is null)
            {
                SelectedDevice = Devices.FirstOrDefault();
            }
            Post($"Ethernet adapter unplugged" +
                 (SelectedDevice is null ? "." : $" -- using {SelectedDevice.Name}."));
        }
    }

    /// <summary>
    /// Polls the wired Ethernet state every two seconds.
    /// </summary>
    private void StartWiredWatch()
    {
        // DispatcherTimer ticks on the UI thread. The immediate WiredTick call runs the first
        // probe without waiting two seconds.
        _wiredTimer = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _wiredTimer.Tick += (_, _) => WiredTick();
        _wiredTimer.Start();
        WiredTick();
    }

    private void WiredTick()
    {
        // Skips the tick while the previous probe has not yet posted its result.
        if (_wiredProbeInFlight)
        {
            return;
        }
        _wiredProbeInFlight = true;
        Task.Run(() =>
        {
            WiredEthernet.Snapshot? snap = null;
            // A probe exception leaves snap null. The posted callback still clears the flag and
            // reconciles devices, but it leaves _wired unchanged.
            try { snap = WiredEthernet.Probe(); } catch { }
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _wiredProbeInFlight = false;
                // Device reconciliation rides on this timer, so the enumerated device list is also
                // refreshed every two seconds.
                ReconcileEnumeratedDevices();
                if (snap is null)
                {
                    return;
                }
                var before = _wired;
                // Only a change in state or in the best IP counts as a change. Identical probes
                // return early, without touching the list or raising notifications.
                var changed = before is null || before.State != snap.State
                              || before.Best?.Ip != snap.Best?.Ip;
                // _wired is stored before SyncDirectEthernetEntry runs, because the entry label
                // and DirectEntryWanted read it. The old snapshot is kept in before so
                // ApplyCableDefault can detect plug and unplug transitions.
                _wired = snap;
                if (!changed)
                {
                    return;
                }
                SyncDirectEthernetEntry();
                OnPropertyChanged(nameof(DoIpLinkSummary));
                OnPropertyChanged(nameof(BarSummary));
                ApplyCableDefault(before, snap);
            });
        });
    }

    /// <summary>
    /// Tells whether the DoIP connect will go over the direct cable or through the adapter.
    /// </summary>
    public string DoIpLinkSummary
    {
        // For the direct route the summary shows the probe description when one is known, and
        // otherwise a cabling hint. For the adapter route it names the selected device.
        get
        {
            if (!DoIpViaAdapter)
            {
                return _wired is { Known: true }
                    ? $"direct cable: {_wired.Describe()}"
                    : "direct (needs this machine cabled to the OBD Ethernet pins)";
            }
            return $"via {SelectedDevice?.Name ?? "adapter"}";
        }
    }

    // ---- DoIP module catalog ----------------------------------------------
    public ObservableCollection<DoIpModule> DoIpModules { get; } = new();

    [ObservableProperty]
    private DoIpModule? _selectedDoIpModule;

    private void LoadDoIpModules()
    {
        // No DoIP module catalog is loaded on the ENET platform, where the DoIP option is hidden.
        // Callers load only when DoIpModules is empty, so the list is filled once.
        if (AppPlatform.IsBmw)
        {
            return;
        }
        var loaded = DoIpModuleCatalog.Load(DoIpModuleCatalog.FileForCurrentPlatform());
        foreach (var m in loaded)
        {
            DoIpModules.Add(m);
        }
        // Assigning the default module runs OnSelectedDoIpModuleChanged. That writes DoIpTargetHex
        // and asks the service to re-aim (the re-aim does nothing without a live session).
        SelectedDoIpModule = DoIpModuleCatalog.DefaultFor(DoIpModules);
    }

    /// <summary>
    /// Re-aims the live DoIP session at the typed logical address.
    /// </summary>
    private bool CanAimDoIp => IsConnected && !IsBusy;

    /// <summary>
    /// Enabled only while connected and idle. The constructor's service subscription and
    /// OnIsBusyChanged refresh this.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAimDoIp))]
    private void AimDoIp()
    {
        // Unparseable text and address zero are both rejected before the service is asked.
        if (!DoIpModuleCatalog.TryParseHex(DoIpTargetHex, out var addr) || addr == 0)
        {
            Post($"Not a usable DoIP target: \"{DoIpTargetHex}\" (expected a hex logical address, e.g. 3076).");
            return;
        }
        if (!Svc.ReaimDoIp(addr))
        {
            Post("Aim needs a live DoIP connection.");
        }
    }

    // ---- KWP (ME7) --------------------------------------------------------
    [ObservableProperty]
    private bool _useBmwDCan;
    [ObservableProperty]
    private bool _isAdvancedScreen;
    [ObservableProperty]
    private bool _useKwp;
    [ObservableProperty]
    private KwpPreset? _selectedKwpPreset;
    [ObservableProperty]
    private bool _isEdc17FlashScreen;
    [ObservableProperty]
    private bool _isCustomerFlashScreen;

    /// <summary>
    /// The K-line option is shown only when this make has at least one preset.
    /// </summary>
    public KwpPreset[] KwpPresets { get; } = KwpPreset.ForMake(AppPlatform.Current);

    public KwpInitChoice[] KwpInitChoices { get; } = KwpInitChoice.All;

    [ObservableProperty]
    private KwpInitChoice _selectedKwpInit = KwpInitChoice.All[0];

    public bool ShowKwpOption => KwpPresets.Length > 0;

    public string KwpOptionLabel
        => AppPlatform.IsBmw ? "Mini K-line" : AppPlatform.IsVag ? "K-line / TP2.0" : "KWP (ME7)";

    /// <summary>
    /// Init choices appear only for K-line presets. For presets whose Make is Make.Bmw they also
    /// require the advanced screen.
    /// </summary>
    public bool ShowKwpInit => UseKwp && SelectedKwpPreset is { IsKwpKline: true }
                               && (SelectedKwpPreset!.Make != Make.Bmw || IsAdvancedScreen);

    /// <summary>
    /// True when none of the specialised routes (ENET, D-CAN, DoIP, KWP) is chosen;
    /// setting it clears them all.
    /// </summary>
    public bool IsGenericJ2534
    {
        // Derived from the four route flags. Each flag's change handler raises IsGenericJ2534 so
        // bindings stay current.
        get => !UseEnet && !UseBmwDCan && !UseDoIp && !UseKwp;
        set
        {
            // Setting false is ignored, because no single route can be implied. Setting true
            // clears every specialised flag, and each flag's handler then pushes the result to the
            // service.
            if (!value)
            {
                return;
            }
            UseEnet = false;
            UseBmwDCan = false;
            UseDoIp = false;
            UseKwp = false;
        }
    }

    /// <summary>
    /// With ENET the gateway is reached without a J2534 device, so the picker is hidden.
    /// </summary>
    public bool ShowDevicePicker => !UseEnet;

    public bool ShowGenericJ2534Option => !AppPlatform.IsBmw
                                          && !FeatureGate.RestrictToEthernetOnly;

    public bool ShowBmwDCanOption => ShowEnetOption
                                     && !FeatureGate.RestrictToEthernetOnly;

    /// <summary>
    /// The interface choice is hidden on the EDC17 flash screen.
    /// </summary>
    public bool ShowInterfaceChoice => !IsEdc17FlashScreen && (ShowEnetOption || ShowDoIpOption);

    /// <summary>
    /// TxId and RxId hold hex text that ParseHex accepts with or without a 0x prefix.
    /// OnSelectedModuleChanged overwrites them when a module is picked.
    /// </summary>
    [ObservableProperty]
    private string _txId = "7E0";
    [ObservableProperty]
    private string _rxId = "7E8";
    [ObservableProperty]
    private string _voltageText = "-- V";
    [ObservableProperty]
    private bool _barExpanded = true;

    private readonly CanEcuCatalog _moduleCatalog = new();
    public ObservableCollection<CanEcu> Modules { get; } = new();
    [ObservableProperty]
    private CanEcu? _selectedModule;
    [ObservableProperty]
    private string _enetHost = "";
    /// <summary>
    /// Parsed by ParseHexByte as hex, so the default "12" becomes 0x12, which is 18.
    /// </summary>
    [ObservableProperty]
    private string _enetTargetHex = "12";
    [ObservableProperty]
    private string _doIpHost = "";
    [ObservableProperty]
    private string _doIpTargetHex = "";

    /// <summary>
    /// Loading is skipped on the ENET platform. Catalog errors are swallowed, so the list may stay
    /// empty; SelectedModule then becomes null and the CAN fields keep their defaults.
    /// </summary>
    private void LoadModules()
    {
        if (AppPlatform.IsBmw)
            return;
        try
        {
            _moduleCatalog.EnsureLoaded();
            foreach (var m in _moduleCatalog.ForBrand(AppPlatform.BrandString))
            {
                Modules.Add(m);
            }
        }
        catch { /* optional */ }

        // Prefers the module whose Req is 0x7E0, falling back to the first one. The assignment
        // fills TxId, RxId, Is29Bit and SelectedBaud through OnSelectedModuleChanged.
        SelectedModule = Modules.FirstOrDefault(m => m.Req == 0x7E0) ?? Modules.FirstOrDefault();
    }

    // ---- Shared connection state (mirrors the service) --------------------
    public bool IsConnected => Svc.IsConnected;
    /// <summary>
    /// Like IsConnected, StatusText is a passthrough. It gets its change notification from the
    /// constructor's subscription to the service.
    /// </summary>
    public string StatusText => Svc.StatusText;
    public bool ShowVoltage => true;

    // ---- Voltage cadence ---------------------
    private double? _lastVolt;
    /// <summary>
    /// The last good reading and the client that produced it. A remembered value is shown only for
    /// that same client, so a reading from an earlier session never appears.
    /// </summary>
    private object? _lastVoltClient;

    private global::Avalonia.Threading.DispatcherTimer? _voltTimer;
    private volatile bool _voltReadInFlight;

    /// <summary>
    /// Reads the battery voltage every two seconds while a client is connected.
    /// </summary>
    private void StartVoltageReadout()
    {
        // No client clears the memory and shows the not-available text. The in-flight flag drops
        // ticks while a read is still pending.
        _voltTimer = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _voltTimer.Tick += (_, _) =>
        {
            var client = Svc.Client;
            if (client is null)
            {
                _lastVolt = null;
                _lastVoltClient = null;
                VoltageText = VoltageDisplay.Text(false, null, null);
                return;
            }
            if (_voltReadInFlight)
            {
                return;
            }
            _voltReadInFlight = true;
            Task.Run(() =>
            {
                double? v = null;
                // A failed read yields null. VoltageDisplay then receives no live value but may
                // still get the last known one.
                try { v = client.ReadBatteryVolts(); } catch { }
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _voltReadInFlight = false;
                    // If the client changed during the read, for example after a disconnect or
                    // reconnect, the result is discarded.
                    if (!ReferenceEquals(Svc.Client, client))
                    {
                        return;
                    }
                    if (v.HasValue)
                    {
                        _lastVolt = v;
                        _lastVoltClient = client;
                    }
                    VoltageText = VoltageDisplay.Text(
                        connected: true,
                        reading: v,
                        lastFromThisSession: ReferenceEquals(_lastVoltClient, client) ? _lastVolt : null);
                });
            });
        };
        _voltTimer.Start();
    }

    // ---- Collapsible connection bar ----------------------------------------
    [RelayCommand]
    private void ToggleBar()
    {
        BarExpanded = !BarExpanded;
    }

    /// <summary>
    /// Combines the route (ENET, DoIP with its host if one is typed, or the device) with the target
    /// that fits the route. For example, DoIP with a host and a chosen module gives "DoIP
    /// &lt;host&gt;  ·  &lt;module&gt;". An empty target leaves just the route.
    /// </summary>
    public string BarSummary
    {
        get
        {
            var route = UseEnet
                ? "BMW ENET"
                : UseDoIp
                    ? "DoIP" + (string.IsNullOrWhiteSpace(DoIpHost) ? "" : "  " + DoIpHost)
                    : SelectedDevice?.ToString() ?? "no device";
            var target = (UseDoIp ? SelectedDoIpModule?.ToString()
                : UseKwp ? SelectedKwpPreset?.ToString()
                : SelectedModule?.ToString()) ?? "";
            return string.IsNullOrEmpty(target) ? route : route + "  ·  " + target;
        }
    }

    /// <summary>
    /// Stages 1 and 2 count as connecting only while not connected.
    /// </summary>
    public bool IsConnecting => !Svc.IsConnected && Svc.ConnectStage is 1 or 2;

    public bool ShowSteps => !Svc.IsConnected && (IsConnecting || Svc.ConnectFailedStage > 0);

    // ---- Connect progress bar labels
    private static readonly string[] GatewayBar = { "Cable", "Gateway", "ECU", "Ready" };
    private static readonly string[] J2534Bar = { "Adapter → CAN", "ECU", "Ready" };
    private static readonly string[] KlineBar = { "Adapter → K-line", "ECU", "Ready" };
    private static readonly string[] DoIpBridgeBar = { "Adapter → car", "ECU", "Ready" };
    private static readonly string[] DoIpCableBar = { "Cable", "ECU", "Ready" };

    /// <summary>
    /// ENET and direct-cable DoIP both pass through a gateway, so they use the four-step bar with a
    /// Gateway step.
    /// </summary>
    private bool GatewayRoute => UseEnet || (UseDoIp && !DoIpViaAdapter);

    public IReadOnlyList<ConnectStep> Steps
    {
        // Rebuilt on every read from the current route and service stages. RaiseConnectProgress
        // raises Steps so the bar redraws.
        get
        {
            bool gatewayRoute = GatewayRoute;
            var labels = gatewayRoute
                ? GatewayBar
                : (UseDoIp && DoIpViaAdapter) ? DoIpBridgeBar
                : (UseDoIp ? DoIpCableBar
                : (UseKwp && SelectedKwpPreset?.Kline == true) ? KlineBar : J2534Bar);
            int n = labels.Length;
            // Map the service's connect stage onto a position in the bar.
            int Pos(int st) => st switch
            {
                1 => gatewayRoute && Svc.ConnectGatewayFound ? 2 : 1,
                2 => gatewayRoute ? 3 : 2,
                3 => n,
                _ => 0,
            };

            // When connected, running is n + 1, so every step reads as done. Traced on the gateway
            // bar (n = 4): stage 1 without a gateway marks Cable as running, stage 1 with the
            // gateway found marks Gateway, stage 2 marks ECU, and stage 3 marks Ready.
            int running = Svc.IsConnected ? n + 1 : Pos(Svc.ConnectStage);
            int failed = Svc.IsConnected ? 0 : Pos(Svc.ConnectFailedStage);

            var list = new List<ConnectStep>(n);
            for (int i = 1; i <= n; i++)
                list.Add(new ConnectStep(labels[i - 1], running > i || failed > i, running == i && failed == 0, failed == i, i < n));
            return list;
        }
    }

    // ---- Popover card -------------------------------------------
    // 0 = idle (no card), 1 = connecting, 2 = connected, 3 = failed.
    public int ConnState =>
        Svc.IsConnected ? 2 :
        (IsConnecting ? 1 : (Svc.ConnectFailedStage > 0 ? 3 : 0));

    /// <summary>
    /// The status card shows while connecting, connected or failed, and always on the EDC17 flash screen.
    /// </summary>
    public bool ShowStatus => ConnState != 0 || IsEdc17FlashScreen;
    /// <summary>
    /// The four flags let the view bind each card state separately. They are derived from ConnState
    /// and raised together in RaiseConnectProgress.
    /// </summary>
    public bool StatusIdle => ConnState == 0;
    public bool StatusConnecting => ConnState == 1;
    public bool StatusConnected => ConnState == 2;
    public bool StatusFailed => ConnState == 3;

    public string StatusTitle => ConnState switch
    {
        1 => "Connecting…",
        2 => "Connected",
        3 => "Couldn't connect",
        _ => "Not connected",
    };

    /// <summary>
    /// Detail line under the status title; on failure it names the step that failed.
    /// </summary>
    public string StatusLine => ConnState switch
    {
        1 => string.IsNullOrEmpty(Svc.ConnectDetail) ? "Working…" : Svc.ConnectDetail,
        2 => !string.IsNullOrEmpty(Svc.ConnectSummary) ? Svc.ConnectSummary : (Svc.ConnectedDeviceName ?? ""),
        3 => (string.IsNullOrEmpty(Svc.ConnectError) ? "" : Svc.ConnectError + "  ")
             + "(failed at: " + (Steps.FirstOrDefault(s => s.IsFailed)?.Label ?? "link") + ")",
        _ => "Use Connect D-CAN or Connect ENET on this screen to reach the car.",
    };

    /// <summary>
    /// These properties are computed from service state and have no notifications of their own.
    /// This method raises all of them at once whenever the service reports progress, connection
    /// changes, or a screen-mode change.
    /// </summary>
    private void RaiseConnectProgress()
    {
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(ConnState));
        OnPropertyChanged(nameof(ShowStatus));
        OnPropertyChanged(nameof(StatusConnecting));
        OnPropertyChanged(nameof(StatusConnected));
        OnPropertyChanged(nameof(StatusFailed));
        OnPropertyChanged(nameof(StatusIdle));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusLine));
        OnPropertyChanged(nameof(ShowSteps));
        OnPropertyChanged(nameof(Steps));
    }

    // ---- Bindable data / choices ------------------------------------------
    /// <summary>Common bit rates; the number before the first space is the value used.</summary>
    public string[] BaudOptions { get; } = { "500000  (D-CAN/PT-CAN)", "100000  (K-CAN)", "125000", "250000", "1000000" };
    /// <summary>
    /// Holds enumerated and wirelessly scanned devices plus the optional direct-cable entry.
    /// Reconciliation keys devices by Identifier.
    /// </summary>
    public ObservableCollection<DeviceInfo> Devices { get; } = new();

    public ConnectionViewModel()
    {
        // The constructor writes backing fields instead of properties so the change handlers do
        // not run during construction. PushConnectSettingsToService later copies the full state to
        // the service in one step.
        _selectedBaud = BaudOptions[0];
        if (FeatureGate.RestrictToEthernetOnly)
        {
            if (AppPlatform.IsBmw)
                _useEnet = true;
            else
                _useDoIp = true;
        }
        else if (AppPlatform.IsBmw)
        {
            _useBmwDCan = true;
        }
        _selectedKwpPreset = KwpPresets.FirstOrDefault();
        LoadModules();

        // Maps service property changes onto this view model's notifications. This subscription is
        // what keeps the passthrough and status properties current.
        Svc.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectionService.IsConnected))
            {
                OnPropertyChanged(nameof(IsConnected));
                DiscoverEnetCommand.NotifyCanExecuteChanged();
                DiscoverDoIpCommand.NotifyCanExecuteChanged();
                ScanDoIpCommand.NotifyCanExecuteChanged();
                AimDoIpCommand.NotifyCanExecuteChanged();
                ScanWirelessCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(BarSummary));
                // The bar collapses when a connection comes up and expands again when it drops.
                // OnBarExpandedChanged then refreshes BarSummary.
                BarExpanded = !Svc.IsConnected;

                RaiseConnectProgress();
            }
            else if (e.PropertyName == nameof(ConnectionService.StatusText))
            {
                OnPropertyChanged(nameof(StatusText));
            }
            else if (e.PropertyName is nameof(ConnectionService.ConnectStage)
                or nameof(ConnectionService.ConnectFailedStage)
                or nameof(ConnectionService.ConnectDetail)
                or nameof(ConnectionService.ConnectGatewayFound)
                or nameof(ConnectionService.ConnectError)
                or nameof(ConnectionService.ConnectSummary))
            {
                RaiseConnectProgress();
            }
            else if (e.PropertyName == nameof(ConnectionService.DoIpTarget)
                     && Svc.DoIpTarget is var t && t != 0)
            {
                // The service's target is shown as four uppercase hex digits, for example 0x1A2
                // becomes "01A2". The case-insensitive check keeps text the user typed in
                // lowercase from being rewritten. The reference check avoids re-selecting a
                // module, which would call ReaimDoIp again.
                var hex = t.ToString("X4");
                if (!string.Equals(DoIpTargetHex, hex, StringComparison.OrdinalIgnoreCase))
                {
                    DoIpTargetHex = hex;
                }
                var match = DoIpModules.FirstOrDefault(m => m.Addr == t);
                if (match is not null && !ReferenceEquals(SelectedDoIpModule, match))
                {
                    SelectedDoIpModule = match;
                }
            }
        };

        // Runs before the DoIP catalog load. Because _useDoIp was set through its field,
        // OnUseDoIpChanged never ran, so the catalog is loaded explicitly just after.
        RefreshDevices();

        if (UseDoIp && DoIpModules.Count == 0)
        {
            LoadDoIpModules();
        }

        PushConnectSettingsToService();
        // Both timers start last, after devices, modules and service settings are in place.
        StartVoltageReadout();
        StartWiredWatch();
    }

    [RelayCommand]
    private void RefreshDevices()
    {
        // Clearing the list also removes the direct entry. That is why _directEntry is reset below
        // before SyncDirectEthernetEntry adds it back if it is wanted.
        var wasDirect = _directEntry is not null && SelectedDevice == _directEntry;
        Devices.Clear();
        try
        {
            foreach (var d in Svc.EnumerateDevices())
            {
                Devices.Add(d);
            }
            // The message for an empty result depends on the OS: Android, the Apple platforms, or
            // the registry-based default.
            Post(Devices.Count > 0
                ? $"Found {Devices.Count} J2534 device(s)."
                : OperatingSystem.IsAndroid()
                    ? "No ScanDoc reachable yet: join its Wi-Fi (Bluetooth scanning is not available in this build yet)."
                    : (OperatingSystem.IsIOS() || OperatingSystem.IsMacOS())
                        ? "No ScanDoc reachable yet: join its Wi-Fi, or tap the scan button for Bluetooth. A USB Ethernet adapter is picked up on its own."
                        : "No J2534 devices found in the registry — install a vendor driver.");
        }
        catch (Exception ex)
        {
            Post("Device scan failed: " + ex.Message);
        }

        // A selection still in the list (by identifier) moves to its fresh entry. Otherwise the
        // last-used device is chosen, or the first device, or null when none were found.
        SelectedDevice = Devices.FirstOrDefault(d => d.Identifier == SelectedDevice?.Identifier)
            ?? LastDeviceStore.PickFrom(Devices) ?? (Devices.Count > 0 ? Devices[0] : null);

        // Resets the reconciliation baseline, so later ticks report only changes made after this
        // refresh.
        _enumeratedIds = new HashSet<string>(Devices.Select(d => d.Identifier));
        _directEntry = null;
        SyncDirectEthernetEntry();
        if (wasDirect && _directEntry is not null)
        {
            SelectedDevice = _directEntry;
        }
    }

    private bool CanScanWireless => !IsConnected && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanScanWireless))]
    private async Task ScanWireless()
    {
        // IsBusy disables the scan and discovery commands through OnIsBusyChanged. The finally
        // block always clears it.
        IsBusy = true;
        Post("Scanning for ScanDoc devices over BLE/Wi-Fi (a few seconds)…");
        try
        {
            var found = await Task.Run(() => Svc.ScanWirelessDevices());
            // Merge wireless into the existing list rather than replacing it
            // outright, so a scan doesn't blow away the USB/registry devices
            // RefreshDevices() already enumerated.
            int added = 0;
            // Devices are matched by Identifier. Additions are not put into _enumeratedIds, so
            // ReconcileEnumeratedDevices never removes them.
            foreach (var d in found)
            {
                if (Devices.Any(existing => existing.Identifier == d.Identifier))
                {
                    continue;
                }
                Devices.Add(d);
                added++;
            }
            Post(added > 0
                ? $"Found {added} wireless ScanDoc device(s)."
                : "No wireless ScanDoc devices found.");
            if (SelectedDevice is null)
            {
                SelectedDevice = Devices.Count > 0 ? Devices[0] : null;
            }
        }
        catch (Exception ex)
        {
            Post("Wireless scan failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// UI-to-service sync (see ConnectionService.cs)
    /// </summary>
    private void PushConnectSettingsToService()
    {
        // Copies every setting on each call rather than only the one that changed. Almost every
        // change handler calls it, so the service always holds the screen's whole state.
        Svc.SelectedDevice = SelectedDevice;
        Svc.UseEnet = UseEnet;
        Svc.UseBmwDCan = UseBmwDCan;
        // K-line is reported as the route only when a preset is actually chosen.
        Svc.UseKwp = UseKwp && SelectedKwpPreset is not null;
        if (SelectedKwpPreset is not null)
        {
            Svc.KwpPreset = SelectedKwpPreset;
        }
        if (SelectedKwpInit is not null)
        {
            Svc.KwpInit = SelectedKwpInit.Mode;
        }
        Svc.EnetHost = EnetHost;
        // A parse failure leaves the service's previous value in place. For example, EnetTargetHex
        // "zz" keeps the last good target. TxId, RxId and the bit rate behave the same way below.
        try { Svc.EnetTarget = ParseHexByte(EnetTargetHex); } catch { }
        Svc.UseDoIp = UseDoIp;
        Svc.DoIpHost = DoIpHost;
        // The DoIP target is updated only when the text parses. An empty or invalid entry keeps
        // the last good address.
        if (DoIpModuleCatalog.TryParseHex(DoIpTargetHex, out var doipAddr))
        {
            Svc.DoIpTarget = doipAddr;
        }
        try { Svc.Tx = ParseHex(TxId); } catch { }
        try { Svc.Rx = ParseHex(RxId); } catch { }
        try { Svc.Baud = BaudValue(); } catch { }
        Svc.Is29Bit = Is29Bit;
    }

    private bool CanDiscoverEnet => !IsConnected && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDiscoverEnet))]
    private async Task DiscoverEnet()
    {
        IsBusy = true;
        Post("Searching for a BMW ENET gateway…");
        try
        {
            // The 3000 ms search runs on the thread pool, and each log line is indented under the
            // header message. A found gateway fills EnetHost, which pushes it to the service.
            var found = await Task.Run(() => BmwEnetChannel.Discover(
                timeoutMs: 3000,
                log: msg => Post("  " + msg)));
            if (found is null)
            {
                Post("No BMW gateway answered -- check the ENET cable and NIC (must be \"Obtain IP automatically\").");
                return;
            }
            EnetHost = found.Ip;
            Post($"Found gateway: {found}");
        }
        catch (Exception ex)
        {
            Post("Discover failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDiscoverDoIp => !IsConnected && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDiscoverDoIp))]
    private async Task DiscoverDoIp()
    {
        IsBusy = true;
        try
        {
            DoIpVehicle? found;
            // The adapter route asks the selected device to look for DoIP entities on the car's
            // Ethernet. The direct route broadcasts from this machine.
            if (DoIpViaAdapter)
            {
                if (SelectedDevice is null)
                {
                    Post("Pick the ScanDoc in the Device box first.");
                    return;
                }
                Post("DoIP (adapter): asking the ScanDoc to look for DoIP entities on the car's Ethernet...");
                // The device is captured before the background call, so changing the selection
                // mid-search does not change which adapter is used.
                var dev = SelectedDevice;
                var results = await Task.Run(() => Svc.DiscoverDoIpViaAdapter(dev, msg => Post(msg)));
                if (results.Count == 0)
                {
                    Post("The adapter found no DoIP entity with any pin layout. \"ETH link is down\" above means no Ethernet link to the car at all (physical layer, below DoIP); \"link up ... nothing answered\" means the link came up and the gateway stayed silent.");
                    return;
                }
                // The first result supplies the host. Its logical address replaces the typed
                // target only when it is non-zero.
                DoIpHost = results[0].Ip;
                foreach (var r in results)
                    Post($"  found: {r}");

                // Report the pin layout the connect will use.
                Post($"DoIP (adapter): connect will use {J2534.PinOptionName(Svc.DoIpPinFlags)}.");
                if (results[0].LogicalAddress != 0)
                {
                    DoIpTargetHex = results[0].LogicalAddress.ToString("X4");
                }
                return;
            }

            Post("DoIP: adapters -- " + DoIp.LocalIpv4Info());
            // The link is checked before the search so a later check can be compared with it.
            var preDiag = DoIpLinkCheck.DiagnoseNoAnswer();
            if (preDiag.Length > 0)
            {
                Post("DoIP: " + preDiag);
            }
            Post("Searching for a DoIP vehicle (UDP 13400 broadcast)...");
            // The broadcast search waits up to 8000 ms. A null result or a blank IP both count as
            // no answer.
            found = await Task.Run(() => DoIp.Discover(
                timeoutMs: 8000,
                log: msg => Post("  " + msg)));
            if (found is null || string.IsNullOrWhiteSpace(found.Ip))
            {
                var diag = DoIpLinkCheck.DiagnoseNoAnswer();
                // If a problem seen before the search is gone afterwards, the link came up while
                // the search was running. The message then says to press Discover again.
                if (preDiag.Length > 0 && diag.Length == 0)
                {
                    diag = "The Ethernet link came up DURING the search, "
                         + "after it had started, so the request never went out on it. "
                         + "Press Discover again.";
                }
                Post("No DoIP vehicle answered. " + (diag.Length > 0 ? diag
                    : "The link looks right, so this is the car's own silence: allow 30 to 60 s "
                    + "after plugging in, and try cycling the ignition while searching "
                    + "(a vehicle announces on activation)."));
                return;
            }
            DoIpHost = found.Ip;
            Post($"Found vehicle: {found}");
        }
        catch (Exception ex)
        {
            Post("DoIP discovery failed: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanScanDoIp => IsConnected && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanScanDoIp))]
    private async Task ScanDoIp()
    {
        // Requires a live client with an active DoIP session. The check runs before IsBusy is set,
        // so an early exit leaves the busy state untouched.
        var client = Svc.Client;
        if (client is null || !client.DoIpActive)
        {
            Post("Scan needs a live DoIP connection.");
            return;
        }
        IsBusy = true;

        // Every address in the module catalog is a candidate.
        var candidates = DoIpModules.Select(m => m.Addr).ToList();
        Post($"DoIP: probing {candidates.Count} logical addresses (0x22 F1 87, then 0x3E for ECUs that gate it)...");
        var hits = new Dictionary<ushort, string>();
        try
        {
            try
            {
                await Task.Run(() => client.ScanDoIpEcus(
                    candidates,
                    700,
                    () => false,
                    (i, n) =>
                    {
                        // Progress is posted every 50 addresses and never at the end. For example,
                        // n = 120 posts at 0, 50 and 100.
                        if (n > 0 && i % 50 == 0 && i < n)
                            Post($"  {i}/{n}...");
                    },
                    hit =>
                    {
                        // The hit label joins the non-blank part number, software and name with
                        // spaces. A repeat hit for the same address overwrites the earlier label.
                        var label = string.Join(" ", new[] { hit.Part, hit.Sw, hit.Name }
                            .Where(x => !string.IsNullOrWhiteSpace(x)));
                        hits[hit.Addr] = label;
                        Post($"  answered: 0x{hit.Addr:X4}  {label}");
                    },
                    true));

                if (hits.Count == 0)
                {
                    Post("No address in the catalog answered. "
                        + "The session itself is up (routing activation succeeded), so this is about "
                        + "which addresses exist on THIS car, not about the link.");
                    return;
                }

                // The list is rebuilt with answering modules first and non-answering ones after,
                // keeping catalog order within each group.
                var existing = DoIpModules.ToList();
                var named = existing.Where(m => hits.ContainsKey(m.Addr))
                    .Select(m => m.AsAnswered(hits[m.Addr])).ToList();
                var unnamed = existing.Where(m => !hits.ContainsKey(m.Addr)).ToList();
                var pickBefore = DoIpTargetHex;

                DoIpModules.Clear();
                foreach (var m in named.Concat(unnamed))
                {
                    DoIpModules.Add(m);
                }
                // The first answering module is selected, unless the target typed before the scan
                // also answered; that one is then kept. Each assignment re-aims the session
                // through OnSelectedDoIpModuleChanged.
                SelectedDoIpModule = DoIpModules.FirstOrDefault(m => m.Answered == true);
                if (DoIpModuleCatalog.TryParseHex(pickBefore, out var kept) && hits.ContainsKey(kept))
                {
                    SelectedDoIpModule = DoIpModules.FirstOrDefault(m => m.Addr == kept)
                                         ?? SelectedDoIpModule;
                }

                Post($"DoIP: {hits.Count} module(s) answered.");
            }
            catch (Exception ex)
            {
                Post("DoIP scan failed: " + ex.Message);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Takes the text before the first space. For example, "500000  (D-CAN/PT-CAN)" gives 500000,
    /// and a bare value such as "33333" parses directly. A parse failure throws, and
    /// PushConnectSettingsToService catches it.
    /// </summary>
    private uint BaudValue() => uint.Parse(SelectedBaud.Split(' ')[0], CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims the text, strips a "0x" prefix in either case, then parses hex. For example, " 0x7E0 "
    /// becomes "7E0", which is 2016.
    /// </summary>
    private static uint ParseHex(string s) => uint.Parse(s.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase),
        NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static byte ParseHexByte(string s) => byte.Parse(s.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase),
        NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // ---- Property change handlers -----------------------------------------
    partial void OnSelectedDeviceChanged(DeviceInfo? value)
    {
        // DoIpViaAdapter depends on the selected device, so it and the summaries that depend on it
        // are re-raised before the push.
        OnPropertyChanged(nameof(DoIpViaAdapter));
        OnPropertyChanged(nameof(DoIpLinkSummary));
        OnPropertyChanged(nameof(BarSummary));
        PushConnectSettingsToService();
    }

    partial void OnSelectedBaudChanged(string value) => PushConnectSettingsToService();

    partial void OnTxIdChanged(string value) => PushConnectSettingsToService();

    partial void OnRxIdChanged(string value) => PushConnectSettingsToService();

    partial void OnIs29BitChanged(bool value) => PushConnectSettingsToService();

    /// <summary>
    /// Every command whose CanExecute reads IsBusy is re-evaluated, so buttons grey out while a
    /// scan or discovery runs.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        DiscoverEnetCommand.NotifyCanExecuteChanged();
        DiscoverDoIpCommand.NotifyCanExecuteChanged();
        ScanDoIpCommand.NotifyCanExecuteChanged();
        AimDoIpCommand.NotifyCanExecuteChanged();
        ScanWirelessCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Turning a route on clears the other three routes. Their handlers clear nothing further,
    /// because only a true value clears anything, so the cascade stops after one level. Turning a
    /// route off changes no other flag.
    /// </summary>
    partial void OnUseEnetChanged(bool value)
    {
        if (value)
        {
            UseBmwDCan = false;
            UseDoIp = false;
            UseKwp = false;
        }
        DiscoverEnetCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsGenericJ2534));
        OnPropertyChanged(nameof(ShowDevicePicker));
        PushConnectSettingsToService();
    }

    partial void OnEnetHostChanged(string value) => PushConnectSettingsToService();

    partial void OnEnetTargetHexChanged(string value) => PushConnectSettingsToService();

    partial void OnUseDoIpChanged(bool value)
    {
        if (value)
        {
            UseEnet = false;
            UseBmwDCan = false;
            UseKwp = false;
            // The DoIP catalog is loaded on first use.
            if (DoIpModules.Count == 0)
            {
                LoadDoIpModules();
            }
        }
        // Runs in both directions: it adds the direct entry when DoIP is turned on and removes it
        // when DoIP is turned off.
        SyncDirectEthernetEntry();
        // If the current device cannot reach the car's Ethernet, the selection moves to the direct
        // entry. If there is none, it moves to the first adapter that can reach it, or to null
        // when no device qualifies.
        if (value && SelectedDevice?.ReachesCarEthernet != true && SelectedDevice != _directEntry)
        {
            SelectedDevice = _directEntry ?? Devices.FirstOrDefault(d => d.ReachesCarEthernet);
        }
        DiscoverDoIpCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsGenericJ2534));
        OnPropertyChanged(nameof(DoIpLinkSummary));
        OnPropertyChanged(nameof(BarSummary));
        PushConnectSettingsToService();
    }

    partial void OnDoIpHostChanged(string value) => PushConnectSettingsToService();

    partial void OnDoIpTargetHexChanged(string value) => PushConnectSettingsToService();

    partial void OnSelectedDoIpModuleChanged(DoIpModule? value)
    {
        // Clearing the module selection, as when the list is cleared during a scan, leaves the
        // typed target alone.
        if (value is null)
        {
            return;
        }
        DoIpTargetHex = value.Addr.ToString("X4");
        // The return value is ignored, so picking a module while disconnected only updates the
        // typed target.
        Svc.ReaimDoIp(value.Addr);
    }

    partial void OnUseBmwDCanChanged(bool value)
    {
        if (value)
        {
            UseEnet = false;
            UseDoIp = false;
            UseKwp = false;
        }
        OnPropertyChanged(nameof(IsGenericJ2534));
        OnPropertyChanged(nameof(ShowDevicePicker));
        PushConnectSettingsToService();
    }

    partial void OnSelectedKwpInitChanged(KwpInitChoice value) => PushConnectSettingsToService();

    /// <summary>
    /// Only ShowKwpInit depends on the advanced-screen flag.
    /// </summary>
    partial void OnIsAdvancedScreenChanged(bool value) => OnPropertyChanged(nameof(ShowKwpInit));

    partial void OnUseKwpChanged(bool value)
    {
        if (value)
        {
            UseEnet = false;
            UseBmwDCan = false;
            UseDoIp = false;
        }
        OnPropertyChanged(nameof(IsGenericJ2534));
        OnPropertyChanged(nameof(BarSummary));
        OnPropertyChanged(nameof(ShowKwpInit));
        PushConnectSettingsToService();
    }

    partial void OnSelectedKwpPresetChanged(KwpPreset? value)
    {
        OnPropertyChanged(nameof(BarSummary));
        OnPropertyChanged(nameof(ShowKwpInit));
        PushConnectSettingsToService();
    }

    /// <summary>
    /// The status card always shows on the flash screen, so the progress properties are re-raised
    /// together with the interface-choice visibility.
    /// </summary>
    partial void OnIsEdc17FlashScreenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowInterfaceChoice));
        RaiseConnectProgress();
    }

    partial void OnSelectedModuleChanged(CanEcu? value)
    {
        if (value is null)
        {
            return;
        }
        // Identifiers are written as unpadded hex. Each assignment pushes to the service through
        // its own handler.
        TxId = value.Req.ToString("X");
        RxId = value.Resp.ToString("X");
        Is29Bit = value.Is29;
        var baud = value.Baud.ToString(CultureInfo.InvariantCulture);
        // Matches a bit-rate option by the value before its first space. 100000 matches
        // "100000  (K-CAN)" and not "1000000". A rate with no option is used as bare text,
        // which BaudValue still parses.
        SelectedBaud = BaudOptions.FirstOrDefault(o => string.Equals(o.Split(' ')[0], baud, StringComparison.Ordinal)) ?? baud;
    }

    partial void OnVoltageTextChanged(string value) => OnPropertyChanged(nameof(ShowVoltage));

    /// <summary>
    /// BarSummary is re-raised whenever the bar expands or collapses.
    /// </summary>
    partial void OnBarExpandedChanged(bool value) => OnPropertyChanged(nameof(BarSummary));
}
