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
    /// <summary>The application software (SWFL, process class 08) of a 22 F1 01 reply, as keys like
    /// SWFL_0000ABCD_005_002_001 (id, main, sub and patch version). The SVK's entries (class, id,
    /// three version bytes: 8 bytes each) are its last count × 8 bytes; the 16-bit count follows
    /// the version and dependency bytes.</summary>
    public static SvkReading FromReply(byte[]? r)
    {
        if (r is [0x7F, _, var nrc, ..]) return SvkReading.Failed("refused: " + LogPatchClient.NrcText(nrc), r);
        if (r is not [0x62, 0xF1, 0x01, _, _, _, _, ..]) return SvkReading.Failed(r == null ? "no answer" : "unexpected reply", r);
        int n = r[5] << 8 | r[6], at = r.Length - 8 * n;
        if (at < 7) return SvkReading.Failed("software list cut short", r);
        var keys = Enumerable.Range(0, n).Select(i => r.AsSpan(at + 8 * i, 8).ToArray()).Where(e => e[0] == 0x08)
            .Select(e => $"SWFL_{e[1]:X2}{e[2]:X2}{e[3]:X2}{e[4]:X2}_{e[5]:D3}_{e[6]:D3}_{e[7]:D3}").ToList();
        return keys.Count == 0 ? SvkReading.Failed("no application software listed", r) : new SvkReading(true, keys, "");
    }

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
