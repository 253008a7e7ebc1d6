/*
 * An immutable description of one module address: the constructor turns null strings into empty
 * ones, and AsAnswered returns a new instance instead of changing this one.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>One addressable module the DoIP walk reached for, shared by the Android and iOS
/// probes so the two UIs bind to one shape.</summary>
public sealed class DoIpModule
{
    public DoIpModule(ushort addr, string name, string category, bool? answered = null, string identity = "")
    {
        Addr = addr;
        Name = name ?? "";
        Category = category ?? "";
        Answered = answered;
        Identity = identity ?? "";
    }

    /// <summary>Logical address of the module.</summary>
    public ushort Addr { get; }

    public string Name { get; }

    /// <summary>The category header this module belongs under.</summary>
    public string Category { get; }

    /// <summary>Did a request to this address come back with anything? Null until asked.</summary>
    public bool? Answered { get; }

    /// <summary>Optional software identity string read back from the module.</summary>
    public string Identity { get; }

    /// <summary>A copy recording that a reachability walk reached this module, with its
    /// software identity.</summary>
    public DoIpModule AsAnswered(string identity) => new(Addr, Name, Category, answered: true, identity: identity);

    public override string ToString()
    {
        // Only Answered == true earns the check mark, so false and null (not yet asked) print the
        // same.
        var mark = Answered == true ? "✓ " : "";
        var id = Identity.Length > 0 ? "  [" + Identity + "]" : "";
        // Example: address 0x10 named X with identity ABC prints "✓ 0x0010  X  [ABC]" once
        // answered, because X4 pads the address to four hex digits.
        return $"{mark}0x{Addr:X4}  {Name}{id}";
    }
}
