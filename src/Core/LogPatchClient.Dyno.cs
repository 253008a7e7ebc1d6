/*
 * Dyno / roller-mode requests: reads, writes and routines at one module named by its CAN request and
 * response ids, and functional broadcasts. On CAN the link is aimed at the module (for a broadcast,
 * its request id at the functional id) for the one exchange; on DoIP the module's logical address
 * comes from can_ecus.csv, and a broadcast goes to the functional id as the target address. Each
 * call leaves one line in DynoLastResp: "accepted (...)", "refused: NRC ...", "no response ..." or,
 * for a broadcast, the count of positive answers ("... N acks").
 */
using J2534.Logger;

namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>The functional request id that <see cref="DynoBroadcast"/> sends to (0x7DF unless set).</summary>
    public uint Func11 { get; private set; } = 0x7DF;

    public void SetFunc11(uint addr) => Func11 = addr;

    /// <summary>What the last dyno call got back, as one line.</summary>
    public string DynoLastResp { get; private set; } = "";

    /// <summary>The first data byte of <paramref name="statusDid"/> at the module; null when it gave none.</summary>
    public int? DynoStatusAt(uint reqId, uint respId, ushort statusDid)
        => AtModule(reqId, respId, [0x22, (byte)(statusDid >> 8), (byte)statusDid], false) is [0x62, _, _, var v, ..] ? v : null;

    /// <summary>Writes one byte to <paramref name="did"/> at the module, in the extended session.</summary>
    public bool DynoWriteAt(uint reqId, uint respId, int did, byte value)
        => AtModule(reqId, respId, [0x2E, (byte)(did >> 8), (byte)did, value], true) is [0x6E, ..];

    /// <summary>Starts (31 01) or stops (31 02) routine <paramref name="rid"/> at the module, in the extended session.</summary>
    public bool DynoAxleRoutine(uint reqId, uint respId, int rid, bool start)
        => AtModule(reqId, respId, [0x31, (byte)(start ? 1 : 2), (byte)(rid >> 8), (byte)rid], true) is [0x71, ..];

    /// <summary>Roller mode on or off for every module: the extended session, then 2E 04FB 01/00, both to
    /// <see cref="Func11"/>. Returns the positive answers to the write, -1 when the route can't broadcast.</summary>
    public int DynoBroadcast(bool on)
    {
        BroadcastOn(Func11, [0x10, 0x03], 600);
        int n = BroadcastOn(Func11, [0x2E, 0x04, 0xFB, (byte)(on ? 1 : 0)], 1500);
        DynoLastResp = $"2E 04FB {(on ? "01" : "00")} to 0x{Func11:X3}: " + (n < 0 ? "not sent on this route, 0 acks" : $"{n} acks");
        return n;
    }

    /// <summary>Sends <paramref name="request"/> as a functional request to <paramref name="functionalId"/> and counts
    /// the positive answers that come within the timeout; -1 on a route that can't (K-line, ENET).</summary>
    public int BroadcastOn(uint functionalId, byte[] request, int timeoutMs)
    {
        if (IoBlockedByLease) throw new InvalidOperationException("The bus is leased by a flash.");
        lock (_io)
        {
            switch (_link)
            {
                case DoIp.Session s:
                    var target = s.Target;
                    s.Target = (ushort)functionalId;
                    try { return Collect(request, timeoutMs); }
                    finally { s.Target = target; }
                case J2534.Link { IsKline: false } l:
                    var (tx, rx, wide) = (l.TxId, l.RxId, l.Is29);
                    l.Aim(functionalId, rx, wide, l.ExtAddress);
                    try { return Collect(request, timeoutMs); }
                    finally { l.Aim(tx, rx, wide, l.ExtAddress); }
                default:
                    return -1;
            }
        }
    }

    private int Collect(byte[] request, int timeoutMs)
    {
        Trace("→ (functional) " + Convert.ToHexString(request), 4);
        _link.Send(request);
        int n = 0;
        var until = Environment.TickCount64 + timeoutMs;
        while (_link.Receive((int)Math.Max(0, until - Environment.TickCount64)) is { } r)
        {
            Trace("← " + Convert.ToHexString(r), 4);
            if (r.Length > 0 && r[0] == request[0] + 0x40) n++;
        }
        return n;
    }

    /// <summary>One request at the module with these CAN ids, after 10 03 when <paramref name="session"/>; sets DynoLastResp.</summary>
    private byte[]? AtModule(uint reqId, uint respId, byte[] request, bool session)
    {
        byte[]? r = null;
        void Exchange()
        {
            if (session) Transact([0x10, 0x03], 1000);
            r = Transact(request, 1500);
        }
        if (_link is DoIp.Session s)
        {
            var cat = new CanEcuCatalog();
            cat.EnsureLoaded();
            var ecu = cat.ForBrand(AppPlatform.BrandString).FirstOrDefault(e => e.Req == reqId && e.DoIpAddr != 0);
            if (ecu == null) { DynoLastResp = $"no response (no DoIP address known for 0x{reqId:X3})"; return null; }
            var before = s.Target;
            SetDoIpTarget(ecu.DoIpAddr);
            try { Exchange(); }
            finally { SetDoIpTarget(before); }
        }
        else if (!RunOnCanModule(reqId, respId, CanIs29, Exchange))
        {
            DynoLastResp = "no response (this route can't address a CAN module)";
            return null;
        }
        DynoLastResp = r switch
        {
            null => "no response",
            [0x7F, _, var nrc, ..] => "refused: NRC " + NrcText(nrc),
            _ => "accepted (" + Convert.ToHexString(r) + ")",
        };
        return r;
    }
}
