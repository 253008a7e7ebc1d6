/*
 * The flash-file calls of the licence client. A served file is fetched from
 * /api/flashfile/fetch with the stored key: the answer carries the encrypted file, its wrapped
 * file key and a charge ticket, which /api/flashfile/commit settles after a good flash and
 * /api/flashfile/release gives back after a failed one; /api/flashfile/list names the files and prices for a
 * car, /api/flashfile/request asks the vendor for one and /api/flashfile/stock names the genuine stock
 * file of an engine part. /api/vin/unlock/{mark|clear} records a car as unlocked or locked again. An
 * id "local:PATH" is a file on this machine, read as it is with no server and no ticket; a stock
 * fetch always goes to the server. Every call leaves its error and HTTP code in LastFlashfileError/HttpCode.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace J2534RamLogger.Avalonia.Services;

public static partial class LicenseClient
{
    public static string? LastChargeTicket { get; private set; }
    public static byte[]? LastFlashfileWrappedFek { get; private set; }
    public static string LastFlashfileError { get; private set; } = "";
    public static int LastFlashfileHttpCode { get; private set; }
    public static string LastCommitSummary { get; private set; } = "";

    /// <summary>The encrypted bytes of served file <paramref name="id"/> (or the plain bytes of a "local:" file, never for stock); null with
    /// LastFlashfileError set when the server refuses, e.g. a file that is not paid for.</summary>
    public static byte[]? FetchFlashfileFetch(string id, string vin, string sw, bool backToStock)
    {
        LastChargeTicket = null;
        LastFlashfileWrappedFek = null;
        if (!backToStock && id.StartsWith("local:", StringComparison.Ordinal))
        {
            try { LastFlashfileError = ""; return File.ReadAllBytes(id[6..]); }
            catch (Exception ex) { LastFlashfileError = ex.Message; return null; }
        }
        var r = FlashPost("flashfile/fetch", new { key = StoredKey() ?? "", machine = MachineId(), id, vin, sw, backToStock });
        if (r == null) return null;
        LastChargeTicket = Str(r.Value, "ticket");
        LastFlashfileWrappedFek = Str(r.Value, "wrappedFek") is { } w ? Convert.FromBase64String(w) : null;
        return Str(r.Value, "data") is { } d ? Convert.FromBase64String(d) : null;
    }

    public static bool FetchFlashfileCommit(string ticket)
    {
        var r = FlashPost("flashfile/commit", new { key = StoredKey() ?? "", ticket });
        LastCommitSummary = r is { } v ? Str(v, "summary") ?? "" : "";
        return r != null;
    }

    public static bool FetchFlashfileRelease(string ticket) => FlashPost("flashfile/release", new { key = StoredKey() ?? "", ticket }) != null;

    public static bool FetchVinUnlockMark(string vin) => FlashPost("vin/unlock/mark", new { key = StoredKey() ?? "", vin }) != null;

    public static bool FetchVinUnlockClear(string vin) => FlashPost("vin/unlock/clear", new { key = StoredKey() ?? "", vin }) != null;

    /// <summary>The vendor's files and prices for this car (files[], credits, flashCost, vinCost, vinUsed, vinUnlocked,
    /// hint); null with LastFlashfileError set when the server cannot be asked.</summary>
    public static JsonElement? FetchFlashfileList(string vin, string part, string sw) =>
        CarPost("flashfile/list", vin, part, sw);

    /// <summary>Asks the vendor for a file for this car; true when the server took the request.</summary>
    public static bool FetchFlashfileRequest(string vin, string part, string sw) =>
        CarPost("flashfile/request", vin, part, sw) != null;

    /// <summary>The vendor's genuine stock file for this engine part (id, fileName), fetched and billed like any served
    /// file; null with LastFlashfileError set when the server has none or cannot be asked.</summary>
    public static JsonElement? FetchFlashfileStock(string vin, string part, string sw) =>
        CarPost("flashfile/stock", vin, part, sw);

    private static JsonElement? CarPost(string path, string vin, string part, string sw) =>
        FlashPost(path, new { key = StoredKey() ?? "", machine = MachineId(), vin, part, sw });

    /// <summary>The key that unwraps a served file's key. Its derivation is the vendor's secret and is not in this
    /// build, so it is reported missing (null, with LastFlashfileError saying so).</summary>
    public static byte[]? DeriveFlashfileUnwrapKek(string vin, string id)
    {
        LastFlashfileError = "the flash-file key material is not in this build";
        return null;
    }

    private static JsonElement? FlashPost(string path, object body)
    {
        LastFlashfileHttpCode = 0;
        LastFlashfileError = "";
        if (ServerBase.Length == 0) { LastFlashfileError = "No server is configured."; return null; }
        try
        {
            using var resp = Http.Send(new HttpRequestMessage(HttpMethod.Post, ServerBase + "/api/" + path) { Content = JsonContent.Create(body) });
            LastFlashfileHttpCode = (int)resp.StatusCode;
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var json = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
            if (resp.IsSuccessStatusCode) return json;
            LastFlashfileError = (json.ValueKind == JsonValueKind.Object ? Str(json, "error") : null) ?? "HTTP " + LastFlashfileHttpCode;
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            LastFlashfileError = ex.Message;
            return null;
        }
    }

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
