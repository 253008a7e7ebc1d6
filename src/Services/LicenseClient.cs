/*
 * Talks to the vendor's licence server at ServerBase, which the "LicenseServer" setting names; with
 * no setting there is no server, and every check is refused. The key is stored under local
 * application data, or supplied by a dortador.lic file beside the app. A check, activation or key
 * replacement posts the key and a machine id as JSON to /api/licence/{check|activate|replace} and
 * maps the JSON answer onto a LicenseResult; an unreachable server gives a refused, offline
 * result. Only an allowed answer stores a key or opens the session's served data.
 * UploadLog sends a sealed support upload to /api/log/upload and returns its reference.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace J2534RamLogger.Avalonia.Services;

public static partial class LicenseClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The licence server's base address, from the "LicenseServer" setting.</summary>
    public static string ServerBase => AppSettings.GetString("LicenseServer", "").TrimEnd('/');

    /// <summary>No bypass exists in this build: every session goes through the licence check.</summary>
    public static bool DevBypassActive => false;

    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "licence.key");
    private static string ProvidedKeyFile => Path.Combine(AppContext.BaseDirectory, "dortador.lic");

    public static bool KeyFileProvided => File.Exists(ProvidedKeyFile);

    /// <summary>Receives the client's own log lines.</summary>
    public static Action<string>? LogPost { get; set; }

    private static volatile bool _sessionAllowed;

    private static string? StoredKey()
    {
        foreach (var f in new[] { KeyFile, ProvidedKeyFile })
        {
            try
            {
                var k = File.Exists(f) ? File.ReadAllText(f).Trim() : "";
                if (k.Length > 0) return k;
            }
            catch { }
        }
        return null;
    }

    public static string? StoredKeyMasked()
    {
        var k = StoredKey();
        if (k == null) return null;
        return k.Length <= 8 ? new string('•', k.Length) : k[..4] + new string('•', k.Length - 8) + k[^4..];
    }

    public static void RemoveKey()
    {
        try { File.Delete(KeyFile); } catch { }
        _sessionAllowed = false;
    }

    public static LicenseResult Check()
    {
        var key = StoredKey();
        if (key == null)
            return new LicenseResult { Message = "Enter your license key to activate this copy." };
        return Post("check", key);
    }

    public static LicenseResult Activate(string key) => StoreIfAllowed(Post("activate", key.Trim()), key.Trim());

    /// <summary>Checks the new key first; the old key stays unless the server accepts the new one.</summary>
    public static LicenseResult ReplaceKey(string key) => StoreIfAllowed(Post("replace", key.Trim()), key.Trim());

    private static LicenseResult StoreIfAllowed(LicenseResult r, string key)
    {
        if (!r.Allowed) return r;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            File.WriteAllText(KeyFile, key);
        }
        catch (Exception ex) { LogPost?.Invoke("Could not store the licence key: " + ex.Message); }
        return r;
    }

    private static string MachineId()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..16];

    private static LicenseResult Post(string action, string key)
    {
        if (ServerBase.Length == 0)
            return new LicenseResult { Offline = true, Message = "No licence server is configured." };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerBase + "/api/licence/" + action)
            {
                Content = JsonContent.Create(new { key, machine = MachineId(), version = AppData.VersionText }),
            };
            using var resp = Http.Send(req);
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var r = JsonSerializer.Deserialize<LicenseResult>(body, Json)
                    ?? new LicenseResult { Message = "The licence server gave an empty answer." };
            if (!resp.IsSuccessStatusCode) r.Allowed = false;
            _sessionAllowed = r.Allowed;
            return r;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new LicenseResult { Offline = true, Message = "Could not reach the licence server: " + ex.Message };
        }
    }

    // ---- support upload ----

    /// <summary>Uploads can be large (a recording up to 120 MB, sealed and sent as text), so they get
    /// more time than a licence call.</summary>
    private static readonly HttpClient UploadHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Sends sealed bytes to support with the stored key and what they are; the answer
    /// carries the reference to quote.</summary>
    public static UploadResult UploadLog(byte[] sealedData, string version, string vin, string make, string screen,
        string os, string note = "", string kind = "log", string fileName = "")
    {
        if (ServerBase.Length == 0) return new UploadResult { Error = "No server is configured." };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ServerBase + "/api/log/upload")
            {
                Content = JsonContent.Create(new { key = StoredKey() ?? "", machine = MachineId(), version, vin, make,
                    screen, os, note, kind, fileName, data = sealedData }),
            };
            using var resp = UploadHttp.Send(req);
            var r = JsonSerializer.Deserialize<UploadResult>(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult(), Json)
                    ?? new UploadResult { Error = "The server gave an empty answer." };
            if (!resp.IsSuccessStatusCode) { r.Ok = false; r.Error ??= "HTTP " + (int)resp.StatusCode; }
            return r;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new UploadResult { Error = "Could not reach the server: " + ex.Message };
        }
    }

    // ---- served data ----

    /// <summary>Data files that the vendor serves rather than ships.</summary>
    public static string[] ServedNames { get; } = [];
    public static string[] ServedPrefixes { get; } = [];
    public static string? LastDataError { get; private set; }
    public static int PrefetchFailures { get; private set; }
    public static string? PrefetchFirstError { get; private set; }

    /// <summary>Served data may only be loaded once the licence allowed this session.</summary>
    public static bool SessionMayLoad() => _sessionAllowed;

    public static byte[]? FetchData(string name)
    {
        if (!SessionMayLoad() || ServerBase.Length == 0) { LastDataError = "not licensed"; return null; }
        try
        {
            using var resp = Http.Send(new HttpRequestMessage(HttpMethod.Get, ServerBase + "/api/data/" + Uri.EscapeDataString(name)));
            if (!resp.IsSuccessStatusCode) { LastDataError = name + ": HTTP " + (int)resp.StatusCode; return null; }
            return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex) { LastDataError = name + ": " + ex.Message; return null; }
    }

    public static string TestFetch()
        => "data server " + (ServerBase.Length > 0 ? ServerBase : "(none)") + ", session may load: "
           + (SessionMayLoad() ? "yes" : "no") + (LastDataError != null ? ", last error: " + LastDataError : "");

    /// <summary>Fetches every served file whose brand and feature are entitled, reporting (name, i, total); returns
    /// how many were fetched.</summary>
    public static int PrefetchEntitled(Func<string, bool> brandAllowed, Func<Feature, bool> has,
        Action<string, int, int> progress, CancellationToken? cancel)
    {
        var names = ServedNames.Where(n => brandAllowed(BrandOf(n))).ToList();
        int fetched = 0;
        for (int i = 0; i < names.Count && cancel?.IsCancellationRequested != true; i++)
        {
            progress(names[i], i + 1, names.Count);
            if (FetchData(names[i]) != null) fetched++;
            else { PrefetchFailures++; PrefetchFirstError ??= LastDataError; }
        }
        return fetched;
    }

    private static string BrandOf(string name)
    {
        var head = name.Split('_', '/', '.')[0].ToLowerInvariant();
        return head is "bmw" or "porsche" or "toyota" ? head : "vag";
    }
}

/// <summary>The server's answer to an upload: Ok with a reference, or an error.</summary>
public sealed class UploadResult
{
    public bool Ok { get; set; }
    public string? Ref { get; set; }
    public string? Error { get; set; }
}
