/*
 * Carries a CableLinkProblem value with the message, so callers can branch on the kind of problem
 * instead of parsing the text.
 */
using System;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Wrapping a raw platform exception with its plain-English explanation, so the UI
/// names the real problem instead of "Exception has been thrown by the target of an
/// invocation" or its translation.</summary>
public sealed class CableLinkException(CableLinkProblem problem, string message) : InvalidOperationException(message)
{
    public CableLinkProblem Problem { get; } = problem;
}
