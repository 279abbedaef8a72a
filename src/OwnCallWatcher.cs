/*
 * Keeps a long-lived HTTP streaming connection to the server's realtime endpoint on a background
 * task and turns matching server-sent data lines into three call events. Start launches RunLoop
 * with its own cancellation token, and Dispose cancels it; a later Start can launch a fresh loop.
 * RunLoop reads the base URL, token and user id through the constructor's delegates and reconnects
 * after failures or a closed stream. It raises the events on that background task, so subscribers
 * run off the caller's thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalriTro;

/// <summary>
/// Payload of an incoming call invite; the strings default to empty, and RelayPort is 47777 when
/// the message has no numeric port.
/// </summary>
public sealed class OwnCallInviteEvent
{
    public string FromUserId { get; set; } = "";
    public string CallerName { get; set; } = "";
    public bool IsVideo { get; set; }
    public string SessionId { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }
}

public sealed class SseCallWatcher : IDisposable
{
    /// <summary>
    /// Read again on every connection attempt, so a changed base URL or token takes effect on the
    /// next reconnect; the user id delegate is read for each event.
    /// </summary>
    private readonly Func<string> _getBaseUrl;
    private readonly Func<string> _getToken;
    private readonly Func<string> _getMyId;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event Action<OwnCallInviteEvent>? OwnCallInvite;
    public event Action<string>? OwnCallEnded;
    public event Action<string>? OwnCallRejected;

    public SseCallWatcher(Func<string> getBaseUrl, Func<string> getToken, Func<string> getMyId)
    {
        _getBaseUrl = getBaseUrl;
        _getToken = getToken;
        _getMyId = getMyId;
    }

    public void Start()
    {
        // While a loop is still running, Start does nothing; after Dispose the field is null, so a
        // new loop starts.
        if (_loop != null && !_loop.IsCompleted) return;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token; // taken now: the loop must not read a field that Dispose or a later Start changes
        _loop = Task.Run(() => RunLoop(ct));
    }

    public void Dispose()
    {
        // Cancelling ends the running loop through its token; Dispose does not wait for the loop
        // to finish.
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _loop = null;
    }

    private async Task RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A missing token or base URL is not an error: the loop waits five seconds and
                // checks again, so the watcher can start before these values are set.
                string token = _getToken() ?? "";
                string baseUrl = (_getBaseUrl() ?? "").TrimEnd('/');
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(baseUrl))
                {
                    await Task.Delay(5000, ct);
                    continue;
                }

                var handler = new HttpClientHandler();
                using var http = new HttpClient(handler);
                // The response is an open-ended stream, so the default timeout would cut it off;
                // only cancellation ends the request.
                http.Timeout = Timeout.InfiniteTimeSpan;

                using var req = new HttpRequestMessage(HttpMethod.Get,
                    baseUrl + "/api/realtime?token=" + Uri.EscapeDataString(token));
                // ResponseHeadersRead returns once the headers arrive, so the body can be read
                // line by line as it streams.
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    await Task.Delay(5000, ct);
                    continue;
                }

                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                while (!ct.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(ct);
                    // Null means the server closed the stream; the inner loop ends and the outer
                    // loop reconnects at once, with no delay.
                    if (line == null) break;
                    // Each data line is parsed on its own, so a payload split over several lines
                    // is not joined; event, id and comment lines are skipped.
                    if (string.IsNullOrEmpty(line) || !line.StartsWith("data:")) continue;
                    string json = line.Substring(5).Trim();
                    if (string.IsNullOrEmpty(json) || !json.StartsWith("{")) continue;
                    // Malformed JSON, unexpected value kinds and exceptions thrown by event
                    // handlers are all swallowed per line, so one bad line does not end the
                    // connection.
                    try
                    {
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        string type = root.TryGetProperty("type", out var tEl) ? tEl.GetString() ?? "" : "";
                        if (type != "OWN_CALL_INVITE" && type != "OWN_CALL_END" && type != "OWN_CALL_REJECT") continue;
                        if (!root.TryGetProperty("payload", out var pEl)) continue;
                        string toUserId = pEl.TryGetProperty("toUserId", out var tu) ? tu.GetString() ?? "" : "";
                        string myId = _getMyId() ?? "";
                        // The recipient must match the current user id, ignoring case: toUserId
                        // "ABC" with id "abc" passes, and an empty toUserId passes only while the
                        // id is also empty.
                        if (!toUserId.Equals(myId, StringComparison.OrdinalIgnoreCase)) continue;
                        if (type == "OWN_CALL_END" || type == "OWN_CALL_REJECT")
                        {
                            string sid = pEl.TryGetProperty("sessionId", out var s) ? s.GetString() ?? "" : "";
                            if (string.IsNullOrEmpty(sid)) continue;
                            if (type == "OWN_CALL_END") OwnCallEnded?.Invoke(sid);
                            else OwnCallRejected?.Invoke(sid);
                            continue;
                        }
                        if (type == "OWN_CALL_INVITE")
                        {
                            string from = pEl.TryGetProperty("fromUserId", out var f) ? f.GetString() ?? "" : "";
                            string fromName = pEl.TryGetProperty("fromName", out var n) ? n.GetString() ?? "Prieten Bubu" : "Prieten Bubu";
                            // Only a JSON true counts; the string "true" or a missing field gives
                            // false.
                            bool vid = pEl.TryGetProperty("isVideo", out var v) && v.ValueKind == JsonValueKind.True;
                            Action<OwnCallInviteEvent>? invite = OwnCallInvite;
                            if (invite == null) continue;
                            // A relayPort that is absent or not a number falls back to 47777; a
                            // number that is not a whole Int32 throws, and the catch drops the
                            // event.
                            invite?.Invoke(new OwnCallInviteEvent
                            {
                                FromUserId = from,
                                CallerName = fromName,
                                IsVideo = vid,
                                SessionId = pEl.TryGetProperty("sessionId", out var sid) ? sid.GetString() ?? "" : "",
                                Ticket = pEl.TryGetProperty("ticket", out var tk) ? tk.GetString() ?? "" : "",
                                RelayHost = pEl.TryGetProperty("relayHost", out var rh) ? rh.GetString() ?? "" : "",
                                RelayPort = pEl.TryGetProperty("relayPort", out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : 47777
                            });
                            continue;
                        }
                        // ignoram alte tipuri
                        continue;
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { break; }
            catch { try { await Task.Delay(3000, ct); } catch { break; } }
        }
    }
}
