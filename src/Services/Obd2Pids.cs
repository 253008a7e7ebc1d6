/*
 * The generic OBD-II mode 01 PIDs (SAE J1979) offered when no catalog section fits the ECU. A PID
 * is read as its UDS twin, DID F4xx (mode 01 itself on a pure OBD-II K-line).
 */
namespace J2534RamLogger.Avalonia.Services;

public static class Obd2Pids
{
    /// <summary>One PID: value = raw (Size bytes, big-endian) * Factor + Offset.</summary>
    public sealed record Def(byte Id, string Name, string Unit, int Size, double Factor, double Offset);

    public static List<Def> Table { get; } =
    [
        new(0x04, "Calculated engine load", "%", 1, 100 / 255.0, 0),
        new(0x05, "Coolant temperature", "°C", 1, 1, -40),
        new(0x0B, "Intake manifold pressure", "kPa", 1, 1, 0),
        new(0x0C, "Engine speed", "rpm", 2, 0.25, 0),
        new(0x0D, "Vehicle speed", "km/h", 1, 1, 0),
        new(0x0E, "Timing advance", "°", 1, 0.5, -64),
        new(0x0F, "Intake air temperature", "°C", 1, 1, -40),
        new(0x10, "Mass air flow", "g/s", 2, 0.01, 0),
        new(0x11, "Throttle position", "%", 1, 100 / 255.0, 0),
        new(0x2F, "Fuel level", "%", 1, 100 / 255.0, 0),
        new(0x33, "Barometric pressure", "kPa", 1, 1, 0),
        new(0x42, "Control module voltage", "V", 2, 0.001, 0),
        new(0x46, "Ambient air temperature", "°C", 1, 1, -40),
        new(0x5C, "Engine oil temperature", "°C", 1, 1, -40),
    ];

    public static Variable ToVar(Def d) => new()
    {
        Name = d.Name,
        Unit = d.Unit,
        Source = VarSource.Did,
        Did = (ushort)(0xF400 | d.Id),
        Size = d.Size,
        TypeName = d.Size == 2 ? "u16" : "u8",
        Factor = d.Factor,
        Offset = d.Offset,
        Comment = $"OBD-II PID {d.Id:X2}",
    };
}
