/*
 * Stand-in for the vendor's server, which can't be had here. A small HTTP server on 127.0.0.1 that
 * answers the calls the app makes. Its licence endpoints (check, activate, replace) always refuse:
 * no key, date or setting makes them allow. GET /download/... serves the files of the folder given
 * (update manifests latest.json, win/latest.json, android/latest.json and the release files beside
 * them); POST /api/log/upload keeps each support upload in Uploads (and in the folder's uploads/)
 * and answers with a reference. The flash-file endpoints bill: /api/flashfile/fetch answers 402
 * "not paid" for every file unless a test's own MarkPaid(id) call paid it; a paid file is served
 * from the folder's flashfiles/<id> with a charge ticket that /api/flashfile/commit|release settle.
 * /api/vin/unlock/mark is billed the same way (402); /api/vin/unlock/clear is accepted.
 * /api/flashfile/list answers with the folder's flashfiles/list.json (no files without one);
 * /api/flashfile/stock names the part's stock file flashfiles/stock/<part>.frf when the folder holds
 * it (its id is fetched and billed like any file); /api/flashfile/request is accepted.
 *
 *   dotnet run --project stubs/VendorServer -- [port] [folder]      (default 5080, no folder)
 *
 * Point the app at it with the "LicenseServer" setting (http://127.0.0.1:5080).
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace VendorServer;

public sealed class Server : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    /// <summary>Every request seen, as "METHOD /path".</summary>
    public List<string> Requests { get; } = [];
    /// <summary>Every upload received: its reference, kind, screen and the bytes as sent.</summary>
    public List<(string Ref, string Kind, string Screen, byte[] Data)> Uploads { get; } = [];
    private readonly string? _folder;
    private readonly HashSet<string> _paid = [];
    private readonly HashSet<string> _tickets = [];

    /// <summary>Marks served file <paramref name="id"/> as paid; only a test calls this.</summary>
    public void MarkPaid(string id) { lock (_paid) _paid.Add(id); }

    public Server(int port, string? folder = null)
    {
        _folder = folder;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch (Exception ex) { Reply(ctx, 500, new { error = ex.Message }); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + path);
        if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/api/licence/"))
        {
            // The key is read only to say whether one was sent; it never changes the answer.
            using var body = JsonDocument.Parse(ctx.Request.InputStream);
            var key = body.RootElement.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
            Reply(ctx, 403, new
            {
                allowed = false,
                status = "",
                message = key.Length == 0 ? "No licence key was sent." : "This licence key is not valid.",
            });
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && path == "/api/log/upload")
        {
            using var body = JsonDocument.Parse(ctx.Request.InputStream);
            var r = body.RootElement;
            var id = "UP-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            var data = r.GetProperty("data").GetBytesFromBase64();
            lock (Uploads) Uploads.Add((id, r.GetProperty("kind").GetString() ?? "", r.GetProperty("screen").GetString() ?? "", data));
            if (_folder != null)
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "uploads")).FullName, id + ".sealed"), data);
            Reply(ctx, 200, new { ok = true, @ref = id });
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && (path.StartsWith("/api/flashfile/") || path.StartsWith("/api/vin/unlock/")))
        {
            using var body = JsonDocument.Parse(ctx.Request.InputStream);
            var r = body.RootElement;
            string? Arg(string n) => r.TryGetProperty(n, out var v) ? v.GetString() : null;
            lock (_paid)
            {
                if (path == "/api/flashfile/fetch")
                {
                    var id = Arg("id") ?? "";
                    var src = _folder == null ? null : Path.Combine(_folder, "flashfiles", id);
                    if (!_paid.Contains(id)) Reply(ctx, 402, new { error = "This file is not paid for." });
                    else if (src == null || !File.Exists(src)) Reply(ctx, 404, new { error = "No such file." });
                    else
                    {
                        var ticket = "T-" + Guid.NewGuid().ToString("N")[..8];
                        _tickets.Add(ticket);
                        Reply(ctx, 200, new { data = Convert.ToBase64String(File.ReadAllBytes(src)), ticket });
                    }
                }
                else if (path is "/api/flashfile/commit" or "/api/flashfile/release")
                {
                    if (_tickets.Remove(Arg("ticket") ?? "")) Reply(ctx, 200, new { ok = true, summary = "ticket " + Arg("ticket") + " settled" });
                    else Reply(ctx, 404, new { error = "Unknown charge ticket." });
                }
                else if (path == "/api/flashfile/list")
                {
                    var list = _folder == null ? "" : Path.Combine(_folder, "flashfiles", "list.json");
                    Reply(ctx, 200, File.Exists(list) ? (object)JsonDocument.Parse(File.ReadAllText(list)).RootElement : new { files = Array.Empty<object>() });
                }
                else if (path == "/api/flashfile/stock")
                {
                    var id = "stock/" + Arg("part") + ".frf";
                    if (_folder != null && File.Exists(Path.Combine(_folder, "flashfiles", id))) Reply(ctx, 200, new { id, fileName = Path.GetFileName(id) });
                    else Reply(ctx, 404, new { error = "No stock file is held for part " + Arg("part") + "." });
                }
                else if (path == "/api/flashfile/request") Reply(ctx, 200, new { ok = true });
                else if (path == "/api/vin/unlock/clear") Reply(ctx, 200, new { ok = true });
                else Reply(ctx, 402, new { error = "The unlock for this car is not paid for." });
            }
            return;
        }
        var file = _folder == null || !path.StartsWith("/download/") ? null
            : Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(path["/download/".Length..])));
        if (ctx.Request.HttpMethod == "GET" && file != null && file.StartsWith(Path.GetFullPath(_folder!)) && File.Exists(file))
        {
            ctx.Response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
            using (var f = File.OpenRead(file)) f.CopyTo(ctx.Response.OutputStream);
            ctx.Response.Close();
            return;
        }
        Reply(ctx, 404, new { error = "not found" });
    }

    private static void Reply(HttpListenerContext ctx, int code, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var server = new Server(port, args.Length > 1 ? args[1] : null);
        Console.WriteLine("Vendor stand-in listening on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
