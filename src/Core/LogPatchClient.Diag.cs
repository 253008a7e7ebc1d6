/*
 * What the identification and fault-code pages ask of the client: which protocol the link speaks,
 * and running a job aimed at one module of the module list.
 */
namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>The ECU speaks KWP2000 (a K-line link, or CAN with a KWP preset); set by the connection.</summary>
    public bool Kwp { get; init; }
    public bool IsTp20 => _link is Tp20Link;
    public bool IsKw1281 => _link is Kw1281Link;
    public bool IsObd2Kline => _link is KlineSerialLink { Iso9141: true } or J2534.Link { IsIso9141: true };

    /// <summary>False for a module this route can't aim at: on DoIP, one with no DoIP address.</summary>
    public bool Reaches(CanEcu m) => Kwp || !DoIpActive || m.DoIpAddr != 0;

    /// <summary>Runs <paramref name="body"/> aimed at the module (its DoIP address, or its CAN ids), then aims
    /// back; false, with nothing run, for a module it can't reach. With no module, on a KWP link (one ECU), or
    /// on a route with no CAN aim (ENET), at the current aim.</summary>
    public bool RunOnModule(CanEcu? m, Action body)
    {
        if (m != null && !Reaches(m)) return false;
        if (m != null && !Kwp && DoIpActive)
        {
            var before = DoIpTarget;
            SetDoIpTarget(m.DoIpAddr);
            try { body(); }
            finally { SetDoIpTarget(before); }
        }
        else if (m == null || Kwp || !RunOnCanModule((uint)m.Req, (uint)m.Resp, m.Is29, body)) body();
        return true;
    }
}
