/*
 * One reading of a flash file the detector offers (FlashCandidate), and one progress report of
 * the flash sequence (FlashStatus).
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class FlashCandidate
{
    public required string Label { get; init; }
    public string? Family { get; init; }
    public string Confidence { get; init; } = "";
    public string? Evidence { get; init; }
    /// <summary>The other path the file needs (e.g. a gearbox tool); null when this app flashes it itself.</summary>
    public string? HandOff { get; init; }
    public bool CanBuild { get; init; }
    public string? BlockReason { get; init; }
}

/// <summary>Phase is open, erase, write, exit, check, reset, done or fail.</summary>
public sealed record FlashStatus(string Phase, int OverallPct, string Block = "", long BytesDone = 0, long BytesTotal = 0);
