/*
 * One request of the actuator catalog (see Core/ActuatorCatalog.cs): what it is, and the wire bytes
 * it sends and expects echoed.
 */
namespace J2534RamLogger;

/// <summary>One UDS request the catalog offers for a control unit: a routine, an I/O control, a read or a write.</summary>
public sealed class ActuatorTest
{
    public string Platform { get; init; } = "";
    public string Ecu { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public int SidByte { get; init; }
    /// <summary>Routine or data identifier; -1 when none.</summary>
    public int Identifier { get; init; } = -1;
    /// <summary>Routine sub-function ($31) or control parameter ($2F); -1 when none.</summary>
    public int ControlType { get; init; } = -1;
    public string Session { get; init; } = "";
    public bool Security { get; init; }
    public string Source { get; init; } = "";
    public bool IsRecovered { get; init; }
    /// <summary>Fixed bytes sent after the header (control state, routine option).</summary>
    public byte[] Data { get; init; } = [];

    public string Sid => "$" + SidByte.ToString("X2");
    public byte SessionByte => Session.ToLowerInvariant() switch { "default" => 0x01, "programming" => 0x02, _ => 0x03 };
    public bool IsCoding => SidByte == 0x2E || Kind.Equals("coding", StringComparison.OrdinalIgnoreCase);
    /// <summary>Drives something: any I/O control, and every routine control but a results request.</summary>
    public bool IsFiring => SidByte == 0x2F || (SidByte == 0x31 && ControlType != 3);
    /// <summary>The bytes a positive reply echoes after its service id: identifier and control byte.</summary>
    public int RecordHeaderLen => (Identifier >= 0 ? 2 : 0) + (ControlType >= 0 ? 1 : 0);

    public byte[] BuildRequest()
    {
        var b = new List<byte> { (byte)SidByte };
        if (SidByte == 0x31 && ControlType >= 0) b.Add((byte)ControlType);
        if (Identifier >= 0) b.AddRange([(byte)(Identifier >> 8), (byte)Identifier]);
        if (SidByte != 0x31 && ControlType >= 0) b.Add((byte)ControlType);
        b.AddRange(Data);
        return [.. b];
    }

    public string RequestPreview() => string.Join(' ', BuildRequest().Select(b => b.ToString("X2")));
}
