/*
 * One loggable channel: where it is read from (Source with Did/Pos/Size, or a RAM Address), how a
 * raw reading becomes a value (TypeName, Factor, Offset), its texts, and its live state: the tick
 * to log it (Log), the ECU's support answer, the current value and the lowest/highest value seen.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia;

public sealed partial class Variable : ObservableObject
{
    public string? Name { get; set; }
    /// <summary>The ECU's own symbol for the channel (firmware name).</summary>
    public string? IdName { get; set; }
    /// <summary>u8/u16/u32, s8/s16/s32, f32, or bitN (bit N of the raw value).</summary>
    public string TypeName { get; set; } = "u8";
    public string? Unit { get; set; }
    public string? Comment { get; set; }
    /// <summary>Other names the filter also finds the channel by.</summary>
    public string? Aliases { get; set; }

    /// <summary>One of <see cref="VarSource"/>.</summary>
    public int Source { get; set; }
    /// <summary>The identifier: a DID, SGBD id or KWP local id.</summary>
    public ushort Did { get; set; }
    /// <summary>Byte position of the value in the identifier's reply data.</summary>
    public int Pos { get; set; }
    /// <summary>RAM address; 0 when the channel has none.</summary>
    public uint Address { get; set; }
    /// <summary>Bytes read.</summary>
    public int Size { get; set; } = 1;
    public double Factor { get; set; } = 1;
    public double Offset { get; set; }

    /// <summary>A listed name only, nothing that can be read.</summary>
    public bool IsReferenceOnly { get; set; }
    /// <summary>A KWP channel read through the dynamic local id rather than its own.</summary>
    public bool KwpDynamicLid { get; set; }
    public bool Selectable { get; set; } = true;
    /// <summary>Where the channel is logged to; kept across copies.</summary>
    public object? Target { get; set; }

    /// <summary>Ticked to log.</summary>
    [ObservableProperty] private bool _log;
    /// <summary>The ECU's answer: true readable, false refused, null not asked.</summary>
    [ObservableProperty] private bool? _supported;
    [ObservableProperty] private double _cur;
    [ObservableProperty] private string? _value;
    /// <summary>Lowest value seen, as text ("" before the first).</summary>
    [ObservableProperty] private string _min = "";
    [ObservableProperty] private string _max = "";

    private double _lo = double.MaxValue, _hi = double.MinValue;

    /// <summary>Where the channel is read, e.g. "did:F40C@0", "lid:06", "0x00D00010".</summary>
    public string? LocationText => Source switch
    {
        VarSource.Ram => Address != 0 ? $"0x{Address:X8}" : null,
        VarSource.Kwp => $"lid:{Did:X2}",
        VarSource.Sgbd => $"sdid:{Did:X4}@{Pos}",
        _ => $"did:{Did:X4}@{Pos}",
    };

    /// <summary>Converts a raw reading by type, factor and offset.</summary>
    public void Update(uint raw)
    {
        double x = TypeName switch
        {
            "s8" => (sbyte)raw,
            "s16" => (short)raw,
            "s32" => (int)raw,
            "f32" => BitConverter.UInt32BitsToSingle(raw),
            _ when TypeName.StartsWith("bit") => (raw >> int.Parse(TypeName[3..], CultureInfo.InvariantCulture)) & 1,
            _ => raw,
        };
        UpdatePhys(x * Factor + Offset, raw);
    }

    /// <summary>Takes a value the reader already converted.</summary>
    public void UpdatePhys(double phys, uint raw)
    {
        Cur = phys;
        Value = phys.ToString("0.###", CultureInfo.InvariantCulture);
        if (phys < _lo) { _lo = phys; Min = Value; }
        if (phys > _hi) { _hi = phys; Max = Value; }
    }

    public override string ToString() => Name ?? "";
}
