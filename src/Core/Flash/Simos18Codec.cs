/*
 * The Simos18 block table: the five blocks of a Simos18 flash (CBOOT, ASW1-3, CAL) with the
 * numbers the ECU knows them by. FamilyOf resolves a container to the table when every block of it
 * is one of these; IdOf gives a block's number from its name.
 */
using RamLogger;

namespace J2534RamLogger;

public sealed class Simos18Codec
{
    public sealed record BlockDef(int Id, string Name);

    public sealed class FamilyDef
    {
        public required string Name { get; init; }
        public required List<BlockDef> Blocks { get; init; }
    }

    static readonly FamilyDef Simos18 = new()
    {
        Name = "Simos18",
        Blocks = [new(1, "CBOOT"), new(2, "ASW1"), new(3, "ASW2"), new(4, "ASW3"), new(5, "CAL")],
    };

    /// <summary>The family table whose blocks cover every block of <paramref name="fc"/> by name; null when none does.</summary>
    public static FamilyDef? FamilyOf(FlashContainer fc) =>
        fc.Blocks.Count > 0 && fc.Blocks.All(b => IdOf(b.ShortName) != 0)
            ? Simos18 : null;

    /// <summary>The number the ECU knows block <paramref name="name"/> by; 0 for a name not in the table.</summary>
    public static int IdOf(string? name) =>
        Simos18.Blocks.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
}
