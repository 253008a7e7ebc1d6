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

    /// <summary>Runs <paramref name="body"/> aimed at the module (its DoIP address, or its CAN ids), then aims
    /// back. With no module, on a KWP link (one ECU), or for a module with no address on this route, at the current aim.</summary>
    public void RunOnModule(CanEcu? m, Action body)
    {
        if (m != null && !Kwp && DoIpActive && m.DoIpAddr != 0)
        {
            var before = DoIpTarget;
            SetDoIpTarget(m.DoIpAddr);
            try { body(); }
            finally { SetDoIpTarget(before); }
        }
        else if (m == null || Kwp || !RunOnCanModule((uint)m.Req, (uint)m.Resp, m.Is29, body)) body();
    }
}
