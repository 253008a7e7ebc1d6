/*
 * The diagnostic client that talks to the ECU over the chosen route.
 */
namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>Receives the client's trace lines with their severity (6+ archive, 4+ verbose).</summary>
    public static Action<string, int>? OnTrace { get; set; }
}
