/*
 * Holds the text and counts shown to the operator before a RAM load, and what the prompt may
 * offer.
 */
namespace J2534RamLogger.Avalonia;

/// <summary>What the operator is asked before a RAM load.</summary>
public sealed class RamPrompt
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public AswVerdict Verdict { get; init; }
    public int RamCount { get; init; }
    public int DidCount { get; init; }
    public bool AllowUnverified { get; init; }
    public bool AllowRetry { get; init; }
    /// <summary>
    /// DidCount 3 gives "Load only the 3 DID channel(s)"; 0 or below gives "Load nothing".
    /// </summary>
    public string DidOnlyText =>
        DidCount > 0 ? $"Load only the {DidCount} DID channel(s)" : "Load nothing";
}
