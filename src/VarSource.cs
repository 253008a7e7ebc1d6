/*
 * Where a channel's value is read from. Variable.Source holds one of these numbers; they stay small
 * so a source can be packed beside a 16-bit identifier in one int.
 */
namespace J2534RamLogger;

public static class VarSource
{
    /// <summary>A RAM address, read with 23 (ReadMemoryByAddress).</summary>
    public const int Ram = 0;
    /// <summary>A UDS data identifier, read with 22 DID.</summary>
    public const int Did = 1;
    /// <summary>A BMW SGBD identifier (sdid), read with 22 like a DID.</summary>
    public const int Sgbd = 2;
    /// <summary>A KWP local identifier, read with 21 lid.</summary>
    public const int Kwp = 3;
    /// <summary>One bit of a DID's reply.</summary>
    public const int DidBitfield = 4;
    /// <summary>A value looked up in a DID's reply table.</summary>
    public const int DidTable = 5;
}
