/*
 * Decides from a block's role name whether a Simos18 flash block is written: CAL always, names
 * starting with ASW only when code flashing is requested, and anything else never. RoleOf takes
 * the name from the family's block table by id, falling back to the block's own names.
 */
using System;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>The role a Simos18 flash block plays — "CAL" for the maps, "ASW"/"ASW1" for code — decided in ONE place
/// ("if CAL → flash; if ASW → flash only when asked; otherwise → never"), so every piece of flashing code agrees.</summary>
public static class Simos18BlockRoles
{
    /// <summary>The role of one block. <paramref name="fam"/> is preferred: its block table maps the block id to the
    /// region name. Without a match the block's short name is used, else its name, else "".</summary>
    public static string RoleOf(Simos18Codec.FamilyDef fam, FlashBlock b)
    {
        if (b == null) return "";
        if (fam != null && fam.Blocks != null)
            foreach (var f in fam.Blocks)
                if (f.Id == b.BlockId) return f.Name;
        // Reached when no family is given or no table entry has this block's id; ShortName "" with
        // Name "CAL" gives "CAL".
        return string.IsNullOrEmpty(b.ShortName) ? (b.Name ?? "") : b.ShortName;
    }

    public static bool IsCal(string role) => string.Equals(role, "CAL", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Prefix match ignoring case, so "ASW", "ASW1" and "asw2" all count; null does not.
    /// </summary>
    public static bool IsAsw(string role) => role != null && role.StartsWith("ASW", StringComparison.OrdinalIgnoreCase);

    /// <summary>The single flash-eligibility rule: calibration always, code only when <paramref name="aswAndCal"/> is
    /// on. Everything else is never written.</summary>
    public static bool ShouldFlash(string role, bool aswAndCal)
        => IsCal(role) || (aswAndCal && IsAsw(role));
}
