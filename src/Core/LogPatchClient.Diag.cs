/*
 * What the identification and fault-code pages ask of the client: which protocol the link speaks,
 * and running a job aimed at one module of the module list. The K-line links of this build speak
 * KWP2000 (ISO 14230) only; none speaks KW1281, ISO 9141 OBD-II or VAG TP2.0.
 */
namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>The ECU speaks KWP2000 (a K-line link, or CAN with a KWP preset); set by the connection.</summary>
    public bool Kwp { get; init; }
    public bool IsTp20 => false;
    public bool IsKw1281 => false;
    public bool IsObd2Kline => false;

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
