// Stand-in server for tests and local runs: replaces the program's real server, which is not
// available here. It serves every endpoint the client calls (src/ApiClient.cs,
// src/OwnCallWatcher.cs) on 127.0.0.1, with state in memory and uploads on disk, plus the call
// relay (Relay.cs). Contract: shared spec server-api.md and calls.md 1, 2.4.
// Run: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--RelayPort 47777]
//      [--RelayP2P true|false] [--UploadDir DIR]
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using GalriTro.Server;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var cfg = app.Configuration;
var uploadDir = Path.GetFullPath(cfg["UploadDir"] ?? Path.Combine(AppContext.BaseDirectory, "uploads"));
Directory.CreateDirectory(uploadDir);

var relay = new Relay(cfg.GetValue("RelayPort", 47777), cfg.GetValue("RelayP2P", true));
relay.Start(app.Lifetime.ApplicationStopping);
var streams = new ConcurrentDictionary<string, List<Channel<string>>>(StringComparer.OrdinalIgnoreCase);
var store = new Store(relay, (userId, ev) =>
{
    var line = JsonSerializer.Serialize(ev);
    if (streams.TryGetValue(userId, out var list)) lock (list) foreach (var ch in list) ch.Writer.TryWrite(line);
});

static IResult Json(int status, object body) => Results.Json(body, statusCode: status);
static IResult Unauthorized() => Json(401, new { success = false, error = "Neautentificat." });
static async Task<JsonElement> Body(HttpRequest r)
{
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement; }
    catch (JsonException) { return default; }
}
static string S(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
User? Auth(HttpContext c) => store.ByToken(c.Request.Headers["x-session-token"].ToString());

// "http://host//api/sync" (a base URL given with a trailing slash, spec 5.1) reaches the same route.
app.Use((ctx, next) =>
{
    if (ctx.Request.Path.Value?.Contains("//") == true) ctx.Request.Path = Regex.Replace(ctx.Request.Path.Value, "/{2,}", "/");
    return next();
});
app.UseRouting();

app.MapPost("/api/auth/register", async (HttpRequest r) =>
{
    var b = await Body(r);
    var (status, body) = store.Register(S(b, "bubu_id"), S(b, "display_name"), S(b, "email"), S(b, "password"));
    return Json(status, body);
});

app.MapPost("/api/auth/login", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Json(200, store.Login(S(b, "bubu_id"), S(b, "password")));
});

app.MapPost("/api/auth/change", async (HttpContext c) =>
{
    if (Auth(c) is not { } me) return Unauthorized();
    var b = await Body(c.Request);
    var (status, body) = store.ChangePassword(me, S(b, "currentPassword"), S(b, "newPassword"));
    return Json(status, body);
});

app.MapGet("/api/sync", (HttpContext c) => Auth(c) is { } me ? Json(200, store.Snapshot(me)) : Unauthorized());

app.MapPost("/api/sync", async (HttpContext c) =>
{
    if (Auth(c) is not { } me) return Unauthorized();
    var b = await Body(c.Request);
    var payload = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object
        ? p : JsonDocument.Parse("{}").RootElement;
    var (status, body) = store.Apply(me, S(b, "type"), payload);
    return Json(status, body);
});

app.MapPost("/api/ai", async (HttpContext c) =>
{
    if (Auth(c) is not { } me) return Unauthorized();
    var question = S(await Body(c.Request), "question");
    if (question.Trim().Length == 0) return Json(400, new { error = "Întrebarea este goală." });
    return Json(200, new { result = Ai.Reply(question) });
});

app.MapPost("/api/upload", async (HttpContext c) =>
{
    if (Auth(c) is null) return Unauthorized();
    if (!c.Request.HasFormContentType) return Json(400, new { success = false, error = "Se așteaptă multipart/form-data." });
    var file = (await c.Request.ReadFormAsync()).Files.GetFile("file");
    if (file == null) return Json(400, new { success = false, error = "Lipsește câmpul „file”." });
    var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
    if (!Regex.IsMatch(ext, @"^\.[a-z0-9]{1,8}$")) ext = "";
    var name = Guid.NewGuid().ToString("N") + ext;
    await using (var fs = File.Create(Path.Combine(uploadDir, name))) await file.CopyToAsync(fs);
    return Json(200, new { success = true, url = $"{c.Request.Scheme}://{c.Request.Host}/uploads/{name}" });
});

var types = new FileExtensionContentTypeProvider();
app.MapGet("/uploads/{name}", (string name) =>
{
    var path = Path.Combine(uploadDir, name);
    if (!Regex.IsMatch(name, @"^[0-9a-f]{32}(\.[a-z0-9]{1,8})?$") || !File.Exists(path)) return Results.NotFound();
    return Results.File(path, types.TryGetContentType(name, out var ct) ? ct : "application/octet-stream", enableRangeProcessing: true);
});

app.MapPost("/api/relay", async (HttpContext c) =>
{
    if (Auth(c) is not { } me) return Unauthorized();
    var callee = store.Find(S(await Body(c.Request), "calleeUserId"));
    if (callee == null) return Json(200, new { success = false, error = "Destinatarul apelului nu a fost găsit." });
    var (sessionId, ticket) = relay.NewSession();
    return Json(200, new { success = true, sessionId, ticket, relayHost = "127.0.0.1", relayPort = relay.Port, caller = me.UniqueId, callee = callee.UniqueId });
});

// Server-Sent Events: call invite/end/reject for the signed-in user, one JSON object per data line.
app.MapGet("/api/realtime", async (HttpContext c) =>
{
    if (store.ByToken(c.Request.Query["token"]) is not { } me) { c.Response.StatusCode = 401; return; }
    var ch = Channel.CreateUnbounded<string>();
    var list = streams.GetOrAdd(me.Id, _ => new List<Channel<string>>());
    lock (list) list.Add(ch);
    var ct = c.RequestAborted;
    try
    {
        c.Response.ContentType = "text/event-stream";
        c.Response.Headers.CacheControl = "no-cache";
        await c.Response.WriteAsync(": connected\n\n", ct);
        await c.Response.Body.FlushAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(15));
            string text;
            try { text = "data: " + await ch.Reader.ReadAsync(wait.Token) + "\n\n"; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { text = ": ping\n\n"; store.ByToken(c.Request.Query["token"]); }
            await c.Response.WriteAsync(text, ct);
            await c.Response.Body.FlushAsync(ct);
        }
    }
    catch (OperationCanceledException) { }
    finally { lock (list) list.Remove(ch); }
});

app.Run();
