/*
 * One module row of the dyno / roller-mode catalog (see Services/DynoCatalog.cs): where it sits, what
 * it writes to switch roller mode and read it back, and how sure the catalog is of that.
 */
namespace J2534RamLogger.Core.Services;

public sealed class DynoModule
{
    public string Brand { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Ecu { get; init; } = "";
    /// <summary>engine (the roller coordinator), traction, chassis, config, or status (read only).</summary>
    public string Role { get; init; } = "";
    public uint ReqId { get; init; }
    public uint RespId { get; init; }
    /// <summary>did (a $2E write), routine (a $31 start/stop) or functional (one broadcast for the platform).</summary>
    public string WriteKind { get; init; } = "";
    /// <summary>Hex, without a prefix.</summary>
    public string WriteDid { get; init; } = "";
    /// <summary>Hex, without a prefix; empty when the module has no read-back.</summary>
    public string StatusDid { get; init; } = "";
    public byte OnValue1 { get; init; }
    public byte OnValue2 { get; init; }
    public byte OffValue { get; init; }
    public bool WriteOnDeactivate { get; init; }
    public int AxleConfigDidValue { get; init; }
    public byte AxleByte1 { get; init; }
    public byte AxleByte2 { get; init; }
    public int SeqPriority { get; init; }
    /// <summary>attested, inferred or sibling-copy.</summary>
    public string Provenance { get; init; } = "";
    public string Source { get; init; } = "";

    public int WriteDidValue => Convert.ToInt32(WriteDid, 16);
    public bool HasAddr => ReqId != 0;
    public bool HasAxleConfig => AxleConfigDidValue != 0;
    public bool IsEngine => Role == "engine";
    public bool IsTraction => Role == "traction";
    public bool IsWriteRole => Role != "status";
    public bool IsRoutineWrite => WriteKind == "routine";
    public bool IsAttested => Provenance == "attested";
    public bool IsInferred => Provenance == "inferred";
    public bool IsSiblingCopy => Provenance == "sibling-copy";

    /// <summary>The byte that switches roller mode on for one (1) or two (2) axles.</summary>
    public byte ActivateValue(int axleMode) => axleMode == 2 ? OnValue2 : OnValue1;
    public byte AxleConfigByte(int axleMode) => axleMode == 2 ? AxleByte2 : AxleByte1;
}
