/*
 * A flash file read into blocks (FlashContainer), what the detector makes of a file (FlashFileInfo)
 * and the outcome of building a container from it (FlashBuildResult).
 */
using J2534RamLogger;
using J2534RamLogger.Avalonia.ViewModels;

namespace RamLogger;

public sealed class FlashContainer
{
    public string FileName { get; set; } = "";
    public List<FlashBlock> Blocks { get; } = [];
}

/// <summary>Every candidate format of a file; Best is set only when exactly one candidate fits.</summary>
public sealed class FlashFileInfo
{
    public required string Headline { get; init; }
    public List<FlashCandidate> Candidates { get; } = [];
    public FlashCandidate? Best => Candidates.Count == 1 ? Candidates[0] : null;
}

public sealed class FlashBuildResult
{
    public bool Ok => Container != null && Error == null;
    public FlashContainer? Container { get; init; }
    public string? Error { get; init; }
}
