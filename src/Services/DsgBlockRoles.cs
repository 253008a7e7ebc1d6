/*
 * Classifies .frf flash blocks by name alone, ignoring case; a null block or null name matches no
 * role. ShouldFlash selects CAL always and ASW only in the combined mode.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// What a .frf block's NAME says it is.
/// </summary>
public static class DsgBlockRoles
{
    public static bool IsCal(FlashBlock? b) => string.Equals(b?.Name, "CAL", StringComparison.OrdinalIgnoreCase);
    public static bool IsAsw(FlashBlock? b) => string.Equals(b?.Name, "ASW", StringComparison.OrdinalIgnoreCase);
    public static bool IsBoot(FlashBlock? b) => string.Equals(b?.Name, "BOOT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What one handler pass writes FROM the container: the CAL, and — in the
    /// firmware-and-calibration mode only — the ASW too. BOOT never.
    /// </summary>
    public static bool ShouldFlash(FlashBlock? b, bool aswAndCal) => IsCal(b) || (aswAndCal && IsAsw(b));
}
