/*
 * The one connection to the vehicle that every page shares. The connection bar pushes its choices
 * here (device, route, ids, hosts and targets); a page connects with those settings, talks through
 * Client, and disconnects. Connecting runs in stages that the status card shows: 1 the link (the
 * adapter, or the gateway on the Ethernet routes), 2 the ECU, then connected; a failure records
 * the stage it stopped at and the reason. Property changes are raised on the UI thread, while the
 * values themselves are set at once on the connecting thread. A watchdog notices a link that drops.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using J2534.Logger;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger;

public sealed partial class ConnectionService : ObservableObject
{
    public static ConnectionService Instance { get; } = new();

    // ---- settings pushed by the connection bar ----
    public DeviceInfo? SelectedDevice { get; set; }
    public bool UseEnet { get; set; }
    public bool UseBmwDCan { get; set; }
    public bool UseDoIp { get; set; }
    public bool UseKwp { get; set; }
    public KwpPreset? KwpPreset { get; set; }
    public KlineInit KwpInit { get; set; }
    public string EnetHost { get; set; } = "";
    public byte EnetTarget { get; set; } = 0x12;
    public string DoIpHost { get; set; } = "";
    [ObservableProperty] private ushort _doIpTarget;
    public uint Tx { get; set; } = 0x7E0;
    public uint Rx { get; set; } = 0x7E8;
    public uint Baud { get; set; } = 500000;
    public bool Is29Bit { get; set; }
    /// <summary>The OBD pin layout an adapter uses for the car's Ethernet (see J2534.PinOptionName).</summary>
    public uint DoIpPinFlags { get; private set; }

    // ---- state ----
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _statusText = "Not connected.";
    [ObservableProperty] private int _connectStage;
    [ObservableProperty] private int _connectFailedStage;
    [ObservableProperty] private string? _connectDetail;
    [ObservableProperty] private string? _connectError;
    [ObservableProperty] private string? _connectSummary;
    [ObservableProperty] private bool _connectGatewayFound;
    [ObservableProperty] private string? _connectedDeviceName;
    /// <summary>True while a flash owns the connection.</summary>
    [ObservableProperty] private bool _isFlashSession;
    /// <summary>True while a job holds the connection exclusively (a re-key, a flash step).</summary>
    [ObservableProperty] private bool _isExclusiveLocked;

    public LogPatchClient? Client { get; private set; }
    /// <summary>The K-line / KWP preset of the open connection, or null on UDS.</summary>
    public KwpPreset? ActiveKwpPreset { get; private set; }
    public KwpIdentity? KwpIdent { get; private set; }
    /// <summary>The measurement section chosen for this KWP ECU.</summary>
    public string? KwpMeasSection { get; set; }
    /// <summary>False only on a session with a KWP preset; with nothing connected a page connects first.</summary>
    public bool SupportsUds => ActiveKwpPreset == null;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (Dispatcher.UIThread.CheckAccess()) base.OnPropertyChanged(e);
        else Dispatcher.UIThread.Post(() => base.OnPropertyChanged(e));
    }

    public IReadOnlyList<DeviceInfo> EnumerateDevices()
    {
        IDeviceSource j2534 = OperatingSystem.IsWindows() ? new WindowsJ2534DeviceSource() : new NullDeviceSource();
        return [.. j2534.Enumerate(), .. SerialKlineDeviceSource.Enumerate()];
    }

    /// <summary>ScanDoc adapters on this machine's Wi-Fi network (the search takes a few seconds).</summary>
    public IReadOnlyList<DeviceInfo> ScanWirelessDevices()
    {
        string? ip = null;
        for (int i = 0; i < 20 && (ip = ScanDocWifi.DiscoveredIp) == null; i++) Thread.Sleep(250);
        return ip == null ? [] : [new DeviceInfo { Name = "ScanDoc (Wi-Fi) · " + ip, Identifier = "wifi:" + ip, ReachesCarEthernet = true }];
    }

    /// <summary>DoIP entities behind an adapter that bridges to the car's Ethernet.</summary>
    public List<DoIpVehicle> DiscoverDoIpViaAdapter(DeviceInfo device, Action<string> log)
    {
        // The pass-thru API has no call that bridges DoIP, so no adapter of this build offers it.
        log($"{device.Name} offers no DoIP bridge to this program; use a direct Ethernet cable.");
        return [];
    }

    private bool DoIpViaAdapter => UseDoIp && SelectedDevice?.ReachesCarEthernet == true;

    public bool CanConnectWithLastSettings
        => UseEnet ? EnetHost.Trim().Length > 0
         : UseDoIp && !DoIpViaAdapter ? DoIpHost.Trim().Length > 0
         : SelectedDevice != null && SelectedDevice.Identifier.Length > 0;

    /// <summary>Picks the last-used (or the first) device when none is chosen.</summary>
    public bool EnsureDeviceSelected()
    {
        if (SelectedDevice == null)
        {
            var all = EnumerateDevices();
            SelectedDevice = LastDeviceStore.PickFrom(all) ?? all.FirstOrDefault();
        }
        return CanConnectWithLastSettings;
    }

    /// <summary>The CAN ids a request to a module goes out on: the module's own, or the bar's when it has none.</summary>
    public (uint txId, uint rxId, bool wide) EffectiveAim(int req, int resp, bool wide)
        => req == 0 ? (Tx, Rx, Is29Bit) : ((uint)req, (uint)resp, wide);

    private readonly object _connectLk = new();

    /// <summary>Opens the connection the bar describes; throws with the reason when it can't.</summary>
    public void ConnectWithLastSettings(Action<string>? log = null)
    {
        lock (_connectLk)
        {
            if (Client != null) Disconnect();
            ConnectFailedStage = 0; ConnectError = null; ConnectGatewayFound = false; ConnectSummary = null;
            IDiagLink? link = null;
            J2534.Device? device = null;
            try
            {
                ConnectStage = 1;
                string route;
                KwpPreset? preset = UseKwp ? KwpPreset : null;
                if (UseEnet)
                {
                    ConnectDetail = $"Opening the BMW gateway at {EnetHost}…";
                    link = new BmwEnetChannel.Session(EnetHost.Trim(), EnetTarget);
                    route = $"BMW ENET {EnetHost} → 0x{EnetTarget:X2}";
                }
                else if (UseDoIp)
                {
                    if (DoIpViaAdapter) throw new InvalidOperationException($"{SelectedDevice!.Name} offers no DoIP bridge; use a direct Ethernet cable.");
                    if (DoIpHost.Trim().Length == 0)
                        throw new CableLinkException(CableLinkProblem.NoAddress, "No DoIP vehicle address: discover the vehicle or type its IP.");
                    ConnectDetail = $"Opening DoIP at {DoIpHost}…";
                    link = new DoIp.Session(DoIpHost.Trim(), DoIpTarget);
                    route = $"DoIP {DoIpHost} → 0x{DoIpTarget:X4}";
                }
                else
                {
                    var dev = SelectedDevice ?? throw new InvalidOperationException("No interface device is selected.");
                    ConnectDetail = $"Opening {dev.Name}…";
                    var initLog = log ?? AppLogService.Instance.Post;
                    if (preset is { Kline: true } && dev.IsSerialKline)
                    {
                        var line = new SerialKline(SerialKlineDeviceSource.PortOf(dev));
                        link = preset.Kw1281 ? Kw1281Link.Connect(line, (byte)preset.Tx)
                             : new KlineSerialLink(line, (byte)preset.Tx, (byte)preset.Rx, KwpInit, preset.Iso9141, initLog);
                    }
                    else
                    {
                        if (preset is { Tp20: true } && dev.IsSerialKline)
                            throw new NotSupportedException($"{preset.Name} needs a J2534 box: TP2.0 runs on CAN.");
                        if (preset is { NeedsSerialCable: true })
                            throw new NotSupportedException($"{preset.Name} needs the serial K-line cable.");
                        device = new J2534.Device(dev.Identifier);
                        link = preset is { Tp20: true } ? new Tp20Link(new J2534.RawCan(device, 500000), (byte)preset.Tx)
                             : preset is { Kline: true } ? new J2534.Link(device, (byte)preset.Tx, (byte)preset.Rx, preset.Iso9141, KwpInit, initLog)
                             : preset != null ? new J2534.Link(device, 500000, preset.Tx, preset.Rx, false)
                             : UseBmwDCan ? new J2534.Link(device, 500000, 0x6F1, 0x600u | EnetTarget, false, EnetTarget)
                             : new J2534.Link(device, Baud, Tx, Rx, Is29Bit);
                    }
                    route = preset?.Name ?? (UseBmwDCan ? $"BMW D-CAN → 0x{EnetTarget:X2}" : $"CAN 0x{Tx:X} → 0x{Rx:X}");
                }
                ConnectGatewayFound = true;
                ConnectStage = 2;
                ConnectDetail = "Waiting for the ECU…";
                var client = new LogPatchClient(link, device) { Me7VagKline = preset == KwpPreset.VagMe7Kline, Kwp = preset != null };
                var kw1281 = link as Kw1281Link;
                link = null; device = null;
                if (preset != null) KwpIdent = kw1281?.Ident ?? (preset.Iso9141 ? new KwpIdentity("", "", "", true) : ReadKwpIdentity(client));
                else if (client.Transact([0x3E, 0x00], 1500) == null)
                {
                    client.Dispose();
                    throw new CableLinkException(CableLinkProblem.NoEcuKnownTarget, "The ECU did not answer.");
                }
                Client = client;
                ActiveKwpPreset = preset;
                ConnectedDeviceName = UseEnet || UseDoIp ? "Ethernet" : SelectedDevice?.Name;
                if (SelectedDevice != null && !UseEnet) LastDeviceStore.Save(SelectedDevice);
                ConnectSummary = route;
                StatusText = "Connected: " + route;
                ConnectStage = 3;
                IsConnected = true;
                log?.Invoke(StatusText);
                StartWatchdog();
            }
            catch (Exception ex)
            {
                link?.Dispose();
                device?.Dispose();
                ConnectError = ex.Message;
                ConnectFailedStage = Math.Max(1, ConnectStage);
                ConnectStage = 0;
                StatusText = "Connect failed: " + ex.Message;
                throw;
            }
        }
    }

    /// <summary>KWP2000 ReadEcuIdentification: the part number (9B) and the VIN (90).</summary>
    private static KwpIdentity ReadKwpIdentity(LogPatchClient c)
    {
        string Ascii(byte[]? r) => r is { Length: > 2 } && r[0] == 0x5A
            ? new string(r[2..].Where(b => b is >= 0x20 and < 0x7F).Select(b => (char)b).ToArray()).Trim() : "";
        var part = c.Transact([0x1A, 0x9B], 1500);
        return new KwpIdentity(Ascii(part), Ascii(c.Transact([0x1A, 0x90], 1500)), "", part != null);
    }

    public void Disconnect()
    {
        StopWatchdog();
        var c = Client;
        Client = null;
        ActiveKwpPreset = null;
        KwpIdent = null;
        c?.Dispose();
        ConnectStage = 0;
        ConnectedDeviceName = null;
        IsConnected = false;
        StatusText = "Disconnected.";
    }

    /// <summary>The link was found dead: close it and say why.</summary>
    public void MarkDisconnected(string reason)
    {
        Disconnect();
        StatusText = "Disconnected: " + reason;
    }

    /// <summary>Aims the live DoIP session at another logical address.</summary>
    public bool ReaimDoIp(ushort addr)
    {
        DoIpTarget = addr;
        if (Client is not { DoIpActive: true } c) return false;
        c.SetDoIpTarget(addr);
        return true;
    }

    /// <summary>A Porsche session on generic CAN whose ECU stayed silent is most likely a KWP2000 ME7.</summary>
    public void AdviseKwpPresetIfSilentPorsche(Action<string> log)
    {
        if (AppPlatform.IsPorsche && ActiveKwpPreset == null) log(KwpPreset.SilentGenericCanAdvice());
    }

    // ---- live polling ownership ----
    private string? _liveOwner;
    public event Action<string?>? LiveOwnerChanged;

    public void ClaimLive(string liveOwnerName)
    {
        _liveOwner = liveOwnerName;
        LiveOwnerChanged?.Invoke(liveOwnerName);
    }

    public void ReleaseLive(string liveOwnerName)
    {
        if (_liveOwner != liveOwnerName) return;
        _liveOwner = null;
        LiveOwnerChanged?.Invoke(null);
    }

    // ---- link watchdog ----
    private Timer? _watchdog;
    private volatile bool _watchdogSuspended;

    private void StartWatchdog()
        => _watchdog = new Timer(_ =>
        {
            if (!_watchdogSuspended && Client is { Connected: false }) MarkDisconnected("the link to the car dropped");
        }, null, 2000, 2000);

    private void StopWatchdog()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    public void SuspendLinkWatchdog() => _watchdogSuspended = true;
    public void ResumeLinkWatchdog() => _watchdogSuspended = false;
}
