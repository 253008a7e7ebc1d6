/*
 * The KWP2000 fault memory of a module, over the same DTC list as UDS (each code's two low bytes):
 * 18 (read DTCs by status) answers 58, the count, then code and status per DTC; 14 with a two-byte
 * group (KWP clear) empties the list. A module may also refuse whole services with a fixed NRC
 * ("refusedServices": { "14": "22" }).
 */
namespace EcuSim;

public sealed partial class Module
{
    public Dictionary<ushort, byte> RefusedServices { get; init; } = [];

    private List<byte[]> ReadKwpDtcs() =>
        [[0x58, (byte)Dtcs.Count, .. Dtcs.SelectMany(d => new[] { (byte)(d.Code >> 8), (byte)d.Code, d.Status })]];

    private List<byte[]> ClearKwpDtcs(byte[] q)
    {
        Dtcs.Clear();
        return [[0x54, q[1], q[2]]];
    }
}
