/*
 * Carries the outcome of one RAM guard check: the state reached, an optional verdict, the channels
 * kept and text for the operator; the list and strings default to empty, never null.
 */
using System.Collections.Generic;

namespace J2534RamLogger.Avalonia;

public sealed class RamGuardResult
{
    public RamState State { get; init; }
    public AswVerdict? Verdict { get; init; }
    public List<Variable> Vars { get; init; } = new();
    public string Detail { get; init; } = "";
    /// <summary>Number of channels dropped by the guard.</summary>
    public int Dropped { get; init; }
    /// <summary>Standing operator text for this attempt, empty when there is nothing to say.</summary>
    public string Banner { get; init; } = "";
}
