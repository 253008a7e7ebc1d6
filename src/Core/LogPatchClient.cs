/*
 * The diagnostic client that talks to the ECU over the chosen route. Transact sends one request
 * to the aimed module and returns its reply: the positive reply, a negative reply (7F sid nrc) as
 * it came, or null when nothing came in time. A "response pending" (NRC 0x78) extends the wait
 * and is never returned. Requests are serialised; a flash may lease the bus, and while it holds
 * the lease other threads' I/O is refused. Identity reads may be cached per aim.
 */
using J2534.Logger;

namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient : IDisposable
{
    /// <summary>Receives the client's trace lines with their severity (6+ archive, 4+ verbose).</summary>
    public static Action<string, int>? OnTrace { get; set; }

    /// <summary>How long one "response pending" extends the wait.</summary>
    public const int PendingExtensionMs = 5000;

    private readonly IDiagLink _link;
    private readonly J2534.Device? _device;
    private readonly object _io = new();
    private bool _disposed;

    public LogPatchClient(IDiagLink link, J2534.Device? device = null)
    {
        _link = link;
        _device = device;
    }

    // ---- route ----
    public bool Connected => !_disposed && (_link is not TcpFrameLink t || t.Open);
    public bool DoIpActive => _link is DoIp.Session;
    public bool IsBmwEnet => _link is BmwEnetChannel.Session;
    public bool IsBmwDCan => _link is J2534.Link { ExtAddress: not null };
    public bool IsKline => _link is KlineSerialLink or Kw1281Link or J2534.Link { IsKline: true };
    public bool IsCan => _link is J2534.Link { IsKline: false };

    // ---- aim ----
    public ushort DoIpTarget => (_link as DoIp.Session)?.Target ?? 0;
    public byte BmwEnetTarget => (_link as BmwEnetChannel.Session)?.Target ?? 0;
    public byte BmwDCanTarget => (_link as J2534.Link)?.ExtAddress ?? 0;
    public uint CurrentTxId => _link is J2534.Link { IsKline: false } l ? l.TxId : 0;
    public uint CurrentRxId => _link is J2534.Link { IsKline: false } l ? l.RxId : 0;
    public bool CanIs29 => _link is J2534.Link { Is29: true };

    public void SetDoIpTarget(ushort target)
    {
        if (_link is not DoIp.Session s || s.Target == target) return;
        lock (_io) { s.Target = target; ClearIdentityCache(); }
    }

    /// <summary>Re-aims a CAN link at another request/response pair; false on other routes or when nothing changes.</summary>
    public bool ReaimCanKind(uint txId, uint rxId, bool wide)
    {
        if (_link is not J2534.Link { IsKline: false } l || (l.TxId == txId && l.RxId == rxId && l.Is29 == wide)) return false;
        lock (_io) { l.Aim(txId, rxId, wide, l.ExtAddress); ClearIdentityCache(); }
        return true;
    }

    /// <summary>Runs <paramref name="body"/> aimed at another CAN module, then aims back; false when the link is not CAN.</summary>
    public bool RunOnCanModule(uint txId, uint rxId, bool wide, Action body)
    {
        if (_link is not J2534.Link { IsKline: false } l) return false;
        var (tx, rx, w) = (l.TxId, l.RxId, l.Is29);
        ReaimCanKind(txId, rxId, wide);
        try { body(); }
        finally { ReaimCanKind(tx, rx, w); }
        return true;
    }

    /// <summary>Starts the CAN channel afresh (filters re-set, buffers cleared) before a flash.</summary>
    public bool ReconnectCleanCan(Action<string> log)
    {
        if (_link is J2534.Link { IsKline: false } l)
        {
            lock (_io) l.Aim(l.TxId, l.RxId, l.Is29, l.ExtAddress);
            log($"CAN channel re-opened on 0x{l.TxId:X} → 0x{l.RxId:X}.");
        }
        return Connected;
    }

    // ---- requests ----
    public byte[]? Transact(byte[] request, int timeoutMs)
    {
        if (IoBlockedByLease) throw new InvalidOperationException("The bus is leased by a flash.");
        lock (_io)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Trace("→ " + Convert.ToHexString(request), 4);
            _link.Send(request);
            var until = Environment.TickCount64 + timeoutMs;
            while (true)
            {
                var r = _link.Receive((int)Math.Max(0, until - Environment.TickCount64));
                if (r == null) { Trace("← (no reply)", 4); return null; }
                Trace("← " + Convert.ToHexString(r), 4);
                if (r is [0x7F, _, 0x78, ..]) { until = Environment.TickCount64 + PendingExtensionMs; continue; }
                return r;
            }
        }
    }

    private static void Trace(string line, int level) => OnTrace?.Invoke(line, level);

    public static string NrcText(byte nrc) => nrc switch
    {
        0x10 => "0x10 general reject",
        0x11 => "0x11 service not supported",
        0x12 => "0x12 sub-function not supported",
        0x13 => "0x13 incorrect message length or format",
        0x14 => "0x14 response too long",
        0x21 => "0x21 busy, repeat request",
        0x22 => "0x22 conditions not correct",
        0x24 => "0x24 request sequence error",
        0x31 => "0x31 request out of range",
        0x33 => "0x33 security access denied",
        0x35 => "0x35 invalid key",
        0x36 => "0x36 exceeded number of attempts",
        0x37 => "0x37 required time delay not expired",
        0x70 => "0x70 upload/download not accepted",
        0x71 => "0x71 transfer data suspended",
        0x72 => "0x72 general programming failure",
        0x73 => "0x73 wrong block sequence counter",
        0x78 => "0x78 response pending",
        0x7E => "0x7E sub-function not supported in active session",
        0x7F => "0x7F service not supported in active session",
        _ => $"0x{nrc:X2}",
    };

    /// <summary>Battery voltage: the adapter's pin reading on J2534, else the ECU's control module
    /// voltage (UDS DID F442, millivolts); null when neither answers.</summary>
    public double? ReadBatteryVolts()
    {
        if (_device != null) return _device.ReadVolts();
        if (IsKline || IoBlockedByLease) return null;
        var r = Transact([0x22, 0xF4, 0x42], 500);
        return r is [0x62, 0xF4, 0x42, var hi, var lo, ..] ? ((hi << 8) | lo) / 1000.0 : null;
    }

    /// <summary>One module that answered a DoIP scan.</summary>
    public sealed record ScanHit(ushort Addr, string Part, string Sw, string Name);

    /// <summary>Probes each logical address with 22 F1 87 (then 3E 00 for modules that gate reads), reporting
    /// every answer; the aim is put back afterwards. Returns how many answered.</summary>
    public int ScanDoIpEcus(List<ushort> candidates, int timeoutMs, Func<bool> cancel, Action<int, int> progress,
        Action<ScanHit> onHit, bool testerPresentFallback)
    {
        if (_link is not DoIp.Session s) return 0;
        var before = s.Target;
        int hits = 0;
        try
        {
            for (int i = 0; i < candidates.Count && !cancel(); i++)
            {
                progress(i, candidates.Count);
                SetDoIpTarget(candidates[i]);
                var part = Transact([0x22, 0xF1, 0x87], timeoutMs);
                if (part == null && !(testerPresentFallback && Transact([0x3E, 0x00], timeoutMs) != null)) continue;
                string Ascii(byte[]? r) => r is [0x62, _, _, ..] ? new string(r[3..].Where(b => b is >= 0x20 and < 0x7F).Select(b => (char)b).ToArray()).Trim() : "";
                var p = Ascii(part);
                onHit(new ScanHit(candidates[i], p, p.Length > 0 ? Ascii(Transact([0x22, 0xF1, 0x89], timeoutMs)) : "", CanEcuCatalog.GuessModuleName(p)));
                hits++;
            }
            progress(candidates.Count, candidates.Count);
        }
        finally { SetDoIpTarget(before); }
        return hits;
    }

    // ---- bus lease ----
    private readonly object _leaseLk = new();
    private string? _leaseOwner;
    private int _leaseThread;
    public int BusLeaseId { get; private set; }
    public bool IsBusLeased => _leaseOwner != null;
    /// <summary>True when a lease is held by another thread than this one.</summary>
    public bool IoBlockedByLease => _leaseOwner != null && _leaseThread != Environment.CurrentManagedThreadId;

    /// <summary>Takes the bus for <paramref name="owner"/>, waiting up to the timeout for a running lease;
    /// null when it stays taken. Disposing the result gives the bus back.</summary>
    public IDisposable? HoldBus(string owner, int timeoutMs)
    {
        lock (_leaseLk)
        {
            var until = Environment.TickCount64 + timeoutMs;
            while (_leaseOwner != null)
            {
                var left = until - Environment.TickCount64;
                if (left <= 0 || !Monitor.Wait(_leaseLk, (int)left)) return null;
            }
            _leaseOwner = owner;
            _leaseThread = Environment.CurrentManagedThreadId;
            int id = ++BusLeaseId;
            return new Lease(this, id);
        }
    }

    private sealed class Lease(LogPatchClient c, int id) : IDisposable
    {
        public void Dispose()
        {
            lock (c._leaseLk)
            {
                if (c.BusLeaseId != id || c._leaseOwner == null) return;
                c._leaseOwner = null;
                Monitor.PulseAll(c._leaseLk);
            }
        }
    }

    // ---- identity cache ----
    public object IdentityLock { get; } = new();
    private readonly Dictionary<ushort, byte[]> _identity = [];

    public bool TryGetCachedIdentity(ushort did, out byte[]? reply)
    {
        lock (IdentityLock) return _identity.TryGetValue(did, out reply);
    }

    public void CacheIdentity(ushort did, byte[] reply)
    {
        lock (IdentityLock) _identity[did] = reply;
    }

    private void ClearIdentityCache()
    {
        lock (IdentityLock) _identity.Clear();
    }

    public void Dispose()
    {
        lock (_io)
        {
            if (_disposed) return;
            _disposed = true;
            _link.Dispose();
            _device?.Dispose();
        }
    }
}
