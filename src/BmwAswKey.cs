/*
 * The software key check behind the BMW RAM guard: the key a RAM config's .ecu names (its
 * [Communication] AswKey) against the software keys the DME reports in its SVK. A RAM address is
 * only valid for the software build it was taken from.
 */
namespace J2534RamLogger.Avalonia;

public enum AswKeyState { None, Known }

public enum AswVerdict { Match, Mismatch, Unconfirmed }

/// <summary>The software build a .ecu master was made for.</summary>
public sealed class AswFileIdentity
{
    public string Key { get; init; } = "";
    public AswKeyState State { get; init; }
    /// <summary>The file carries a BMW software key entry, so its RAM channels are checked.</summary>
    public bool BmwMarked { get; init; }

    public static AswFileIdentity From(Dictionary<string, string> comm)
    {
        bool marked = comm.TryGetValue("AswKey", out var key);
        key = key?.Trim() ?? "";
        return new AswFileIdentity { Key = key, State = key.Length > 0 ? AswKeyState.Known : AswKeyState.None, BmwMarked = marked };
    }
}

/// <summary>The DME's software keys as read from its SVK, or why they could not be read.</summary>
public sealed record SvkReading(bool Ok, IEnumerable<string> Keys, string Reason)
{
    public static SvkReading Failed(string reason, byte[]? reply) => new(false, [], reason);
}

public static class BmwAswKey
{
    public static AswVerdict Decide(string fileKey, AswKeyState state, SvkReading car, ref string? detail)
    {
        if (state != AswKeyState.Known) { detail = "the config names no software key"; return AswVerdict.Unconfirmed; }
        if (!car.Ok) { detail = "the ECU's software list could not be read (" + car.Reason + ")"; return AswVerdict.Unconfirmed; }
        if (car.Keys.Contains(fileKey, StringComparer.OrdinalIgnoreCase)) { detail = "the ECU runs " + fileKey; return AswVerdict.Match; }
        detail = "the config is for " + fileKey + ", the ECU runs " + string.Join(", ", car.Keys);
        return AswVerdict.Mismatch;
    }

    public static string LogLine(AswVerdict verdict, string fileKey, SvkReading car, string? detail) =>
        "RAM software check: " + verdict switch
        {
            AswVerdict.Match => "match",
            AswVerdict.Mismatch => "MISMATCH",
            _ => "not confirmed",
        } + " -- " + detail + ".";
}
