/*
 * Wraps one HttpClient around a chat server's HTTP API. The base URL is fixed at construction,
 * either passed in or read from the first line of a server-url.txt found near the executable.
 * RegisterAsync or LoginAsync store the returned session token and profile in _token and
 * _currentUser, and later calls send that token in an x-session-token header whenever it is
 * non-empty. Most actions POST a JSON envelope with a type string and a payload object to
 * /api/sync, while GET /api/sync returns a snapshot that SyncAsync unpacks into a SyncResponse.
 * The public async methods catch their exceptions and report failure as false, null, zero counts
 * or error text, so callers must check every return value.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalriTro;

/// <summary>
/// One instance carries the session state. Token and current user are replaced by each successful
/// login, or by a registration that returns a token, and no method here clears them.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Result of AskAiAsync. Ok tells which of Text or Error is meaningful, and the Success and
    /// Fail builders each set exactly one of them, leaving the other null.
    /// </summary>
    public readonly record struct AiAnswer(bool Ok, string? Text, string? Error)
    {
        public static AiAnswer Success(string text) => new(true, text, null);
        public static AiAnswer Fail(string error) => new(false, null, error);
        /// <summary>
        /// Declaring the properties explicitly and initializing them from the positional parameters
        /// replaces the compiler-generated properties while keeping the values passed to the
        /// constructor.
        /// </summary>
        public bool Ok { get; init; } = Ok;
        public string? Text { get; init; } = Text;
        public string? Error { get; init; } = Error;
    }

    /// <summary>
    /// Created once per client with a 15-second timeout and shared by every request. A request that
    /// runs past the timeout throws, and the callers' catch blocks turn that into a failure result.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Every endpoint is appended as "/api/...", so the URL must not end in a slash.
    /// DiscoverServerUrl and SetBaseUrl strip trailing slashes; a URL given to the constructor is
    /// used exactly as passed.
    /// </summary>
    private string _baseUrl;
    private UserProfile? _currentUser;

    public string BaseUrl => _baseUrl;
    public UserProfile? CurrentUser => _currentUser;
    public string? Token => _token;
    /// <summary>
    /// Starts empty. Requests made before a token arrives go out without the x-session-token
    /// header, because every send checks IsNullOrEmpty first.
    /// </summary>
    private string _token = "";

    public ApiClient(string? customBaseUrl = null)
    {
        // Passing null triggers file discovery; any other value skips it.
        _baseUrl = customBaseUrl ?? DiscoverServerUrl();
        var handler = new HttpClientHandler();
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public static string DiscoverServerUrl()
    {
        var candidates = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-url.txt"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "server-url.txt"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "server-url.txt"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "server-url.txt"),
            Path.Combine(Environment.CurrentDirectory, "server-url.txt")
        };
        foreach (var c in candidates)
        {
            try
            {
                // A missing file, an empty file or a blank first line each move on to the next
                // candidate. Only the first line of a file is ever read.
                if (!File.Exists(c)) continue;
                var lines = File.ReadAllLines(c);
                if (lines.Length == 0) continue;
                var url = lines[0].Trim().TrimEnd('/');
                if (!string.IsNullOrEmpty(url)) return url;
            }
            catch (Exception ex) { Caught.Note("ApiClient.cs:63", ex); }
        }
        // Fallback used only when no candidate file yields a URL.
        return "https://203.0.113.10";
    }

    public void SetBaseUrl(string url) => _baseUrl = url.Trim().TrimEnd('/');

    /// <summary>
    /// Returns ok, an error or info text, whether e-mail activation is pending, and the user. The
    /// token and current user are stored only when the server sends a token, so an
    /// activation-pending account leaves the client logged out.
    /// </summary>
    public async Task<(bool ok, string error, bool needsActivation, UserProfile? user)> RegisterAsync(string bubuId, string displayName, string email, string password)
    {
        try
        {
            var payload = new { bubu_id = bubuId, display_name = displayName, email = email, password = password };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(_baseUrl + "/api/auth/register", content);
            var json = await resp.Content.ReadAsStringAsync();
            // On a non-2xx status the server's own "error" text is preferred. If the body is not
            // JSON or has no error, the status code and the raw body are returned instead.
            if (!resp.IsSuccessStatusCode)
            {
                try
                {
                    var elRaw = JsonSerializer.Deserialize<RegisterResponse>(json);
                    if (!string.IsNullOrEmpty(elRaw?.Error)) return (false, elRaw!.Error!, false, null);
                }
                catch (Exception ex) { Caught.Note("ApiClient.cs:93", ex); }
                return (false, $"Eroare inregistrare ({resp.StatusCode}): {json}", false, null);
            }
            var el = JsonSerializer.Deserialize<RegisterResponse>(json);
            if (el != null && el.Success)
            {
                // Activation pending: ok is true but the user is null and nothing is stored, so
                // the caller must log in after activating. A default message is used when the
                // server sends none.
                if (el.NeedsActivation)
                    return (true, el.Message ?? "Cont creat. Verifica mailul pentru activare.", true, null);
                // Without a token the user object is still returned to the caller, but
                // _currentUser stays unchanged.
                if (el.Token != null)
                {
                    _token = el.Token;
                    _currentUser = el.User;
                }
                return (true, "", false, el.User);
            }
            // A 2xx reply whose success flag is false also lands here, carrying the server's error
            // or a default text.
            return (false, el?.Error ?? "Inregistrare esuata.", false, null);
        }
        catch (Exception ex) { return (false, "Eroare retea: " + ex.Message, false, null); }
    }

    /// <summary>
    /// Login succeeds only when success is true and both token and user are present. Any of them
    /// missing gives the server's error or a default text. A non-2xx reply returns the status and
    /// raw body without trying to parse them.
    /// </summary>
    public async Task<(bool ok, string error, UserProfile? user)> LoginAsync(string bubuId, string password)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { bubu_id = bubuId, password = password }), Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(_baseUrl + "/api/auth/login", content);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, $"Eroare conectare ({resp.StatusCode}): {json}", null);
            var el = JsonSerializer.Deserialize<LoginResponse>(json);
            if (el != null && el.Success && el.Token != null && el.User != null)
            {
                _token = el.Token;
                _currentUser = el.User;
                return (true, "", el.User);
            }
            return (false, el?.Error ?? "Autentificare esuata.", null);
        }
        catch (Exception ex) { return (false, "Eroare retea: " + ex.Message, null); }
    }

    public async Task<(bool ok, string error)> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        // Requires a logged-in user. The request identifies the user by UniqueId.
        if (_currentUser == null) return (false, "Nu ești autentificat.");
        try
        {
            // The anonymous members currentPassword and newPassword take their names from the
            // variables, so the JSON keys are "currentPassword" and "newPassword", unlike the
            // snake_case "user_id".
            var payload = JsonSerializer.Serialize(new { user_id = _currentUser.UniqueId, currentPassword, newPassword });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/auth/change") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var content = await resp.Content.ReadAsStringAsync();
            // When the body is JSON, its success flag decides the result whatever the HTTP status,
            // and a missing flag means failure. A non-JSON body, or a success value that is not a
            // boolean (GetBoolean throws), falls back to the HTTP status with a fixed message.
            try { using var doc = JsonDocument.Parse(content); return (doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean(), doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : ""); }
            catch { return (resp.IsSuccessStatusCode, resp.IsSuccessStatusCode ? "" : "Eroare la schimbarea parolei."); }
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Shared sender for /api/sync actions. Returns false on a non-2xx status, and otherwise true
    /// unless the body has a "success" property that is false. Exceptions from SendAsync are not
    /// caught here, so every caller wraps the call in its own try.
    /// </summary>
    private async Task<bool> PostSyncAsync(object payload)
    {
        var body = JsonSerializer.Serialize(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode) return false;
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // A body that is not JSON, has no success flag, or has a non-boolean flag (GetBoolean
            // throws into the empty catch) still counts as success once the status was 2xx.
            if (doc.RootElement.TryGetProperty("success", out var s) && !s.GetBoolean()) return false;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Fetches the full snapshot. A non-2xx status, a network error, or any list that fails to
    /// deserialize (other than blocks and room messages) makes the whole call return null.
    /// </summary>
    public async Task<SyncResponse?> SyncAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/api/sync");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            var root = doc.RootElement;
            // The lists may sit under a "data" wrapper or directly on the root object; both
            // layouts are accepted.
            var dataEl = root;
            if (root.TryGetProperty("data", out var dataProp))
                dataEl = dataProp;
            // A list property is assigned only when its key is present in the reply, and a JSON
            // null value becomes an empty list.
            var result = new SyncResponse { Success = true };
            if (dataEl.TryGetProperty("profiles", out var pEl))
                result.Profiles = JsonSerializer.Deserialize<System.Collections.Generic.List<UserProfile>>(pEl.GetRawText()) ?? new System.Collections.Generic.List<UserProfile>();
            if (dataEl.TryGetProperty("conversations", out var cEl))
                result.Conversations = JsonSerializer.Deserialize<System.Collections.Generic.List<ConversationItem>>(cEl.GetRawText()) ?? new System.Collections.Generic.List<ConversationItem>();
            if (dataEl.TryGetProperty("messages", out var mEl))
                result.Messages = JsonSerializer.Deserialize<System.Collections.Generic.List<MessageItem>>(mEl.GetRawText()) ?? new System.Collections.Generic.List<MessageItem>();
            if (dataEl.TryGetProperty("stories", out var sEl))
                result.Stories = JsonSerializer.Deserialize<System.Collections.Generic.List<StoryItem>>(sEl.GetRawText()) ?? new System.Collections.Generic.List<StoryItem>();
            if (dataEl.TryGetProperty("wallPosts", out var wEl))
                result.WallPosts = JsonSerializer.Deserialize<System.Collections.Generic.List<WallPostItem>>(wEl.GetRawText()) ?? new System.Collections.Generic.List<WallPostItem>();
            if (dataEl.TryGetProperty("customEmoticons", out var eEl))
                result.CustomEmoticons = JsonSerializer.Deserialize<System.Collections.Generic.List<CustomEmoticonItem>>(eEl.GetRawText()) ?? new System.Collections.Generic.List<CustomEmoticonItem>();
            // Accepts both camelCase and snake_case keys. Because || short-circuits, the
            // snake_case lookup runs only when the camelCase key is missing.
            if (dataEl.TryGetProperty("friendRequests", out var frEl) || dataEl.TryGetProperty("friend_requests", out frEl))
                result.FriendRequests = JsonSerializer.Deserialize<System.Collections.Generic.List<FriendRequestItem>>(frEl.GetRawText()) ?? new System.Collections.Generic.List<FriendRequestItem>();
            if (dataEl.TryGetProperty("rooms", out var roomsEl))
                result.Rooms = JsonSerializer.Deserialize<System.Collections.Generic.List<RoomItem>>(roomsEl.GetRawText()) ?? new System.Collections.Generic.List<RoomItem>();
            if (dataEl.TryGetProperty("blocks", out var blocksEl))
            {
                // Blocks are parsed separately so that a malformed block list yields an empty list
                // instead of discarding the whole sync.
                try { result.Blocks = JsonSerializer.Deserialize<System.Collections.Generic.List<BlockEntry>>(blocksEl.GetRawText()) ?? new System.Collections.Generic.List<BlockEntry>(); }
                catch { result.Blocks = new System.Collections.Generic.List<BlockEntry>(); }
            }
            // Room messages come either as an object whose property values are message arrays, or
            // as one flat array. For example {"r1":[a,b],"r2":[c]} becomes [a,b,c], in property
            // order.
            if (dataEl.TryGetProperty("roomMessages", out var rmObj) || dataEl.TryGetProperty("room_messages", out rmObj))
            {
                try
                {
                    var flat = new System.Collections.Generic.List<RoomMessageItem>();
                    if (rmObj.ValueKind == JsonValueKind.Object)
                    {
                        // A property whose value is JSON null deserializes to null and is skipped.
                        foreach (var p in rmObj.EnumerateObject())
                        {
                            var lst = JsonSerializer.Deserialize<System.Collections.Generic.List<RoomMessageItem>>(p.Value.GetRawText());
                            if (lst != null) flat.AddRange(lst);
                        }
                    }
                    else if (rmObj.ValueKind == JsonValueKind.Array)
                    {
                        // Any other value kind, such as a string or null, leaves the empty list. A
                        // parse error also gives an empty list through the catch below.
                        flat = JsonSerializer.Deserialize<System.Collections.Generic.List<RoomMessageItem>>(rmObj.GetRawText()) ?? new System.Collections.Generic.List<RoomMessageItem>();
                    }
                    result.RoomMessages = flat;
                }
                catch { result.RoomMessages = new System.Collections.Generic.List<RoomMessageItem>(); }
            }
            return result;
        }
        catch { return null; }
    }

    /// <summary>
    /// Turns any string into a UUID-shaped string that is the same for the same input. Text that
    /// already parses as a GUID is returned in its lowercase hyphenated form.
    /// </summary>
    public static string ToValidUuid(string str)
    {
        // Every null or empty input maps to this single fixed value.
        if (string.IsNullOrEmpty(str)) return "00000000-0000-4000-8000-000000000000";
        if (Guid.TryParse(str, out var g)) return g.ToString().ToLowerInvariant();
        // Four 32-bit accumulators each mix in every UTF-16 character with their own shift and
        // multiplier. uint multiplication wraps modulo 2^32 in the default unchecked context, so
        // long inputs cannot overflow into an exception.
        uint p1 = 2166136261, p2 = 2654435769, p3 = 1540483477, p4 = 668265263;
        for (int i = 0; i < str.Length; i++)
        {
            char cc = str[i];
            p1 = (p1 ^ cc) * 16777619;
            p2 = (p2 ^ ((uint)cc << 1)) * 2246822507;
            p3 = (p3 ^ ((uint)cc << 2)) * 3266489909;
            p4 = (p4 ^ ((uint)cc << 3)) * 668265261;
        }
        // The first group takes all 8 hex digits of p1, and the second group takes the low 16 bits
        // of p2.
        var s1 = p1.ToString("x8");
        var s2 = (p2 & 0xffff).ToString("x4");
        // The third group always starts with "4", followed by 12 bits of p2, which marks the
        // result as a version-4 layout.
        var s3 = "4" + ((p2 >> 16) & 0x0fff).ToString("x3");
        // (p3 & 0x3f) + 0x80 lies between 0x80 and 0xbf, so the fourth group always starts with 8,
        // 9, a or b, the variant bits of the layout. Two more hex digits come from p3.
        var s4 = ((p3 & 0x3f) + 0x80).ToString("x2") + ((p3 >> 8) & 0xff).ToString("x2");
        // The last group is 8 hex digits of p4 plus 4 of p3, giving the required 12 digits.
        var s5 = p4.ToString("x8") + ((p3 >> 16) & 0xffff).ToString("x4");
        return $"{s1}-{s2}-{s3}-{s4}-{s5}".ToLowerInvariant();
    }

    /// <summary>
    /// Records a read receipt for a conversation. The member defaults to the current user's Id, and
    /// the method needs a logged-in user and a non-empty conversation id.
    /// </summary>
    public async Task<bool> MarkConversationReadAsync(string conversationId, string? memberUserId = null)
    {
        if (_currentUser == null || string.IsNullOrEmpty(conversationId)) return false;
        var member = string.IsNullOrEmpty(memberUserId) ? _currentUser.Id : memberUserId;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "READ_RECEIPT",
                payload = new { conversation_id = conversationId, member_user_id = member }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.TryAddWithoutValidation("x-session-token", _token);

            // This 10-second cancellation fires before the shared client's 15-second timeout, so
            // read receipts give up sooner than other calls.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await _http.SendAsync(req, cts.Token);
            var respBody = await resp.Content.ReadAsStringAsync();
            var ok = resp.IsSuccessStatusCode;

            // Successful transport is not enough: the server may return HTTP 200
            // with success=false. Trust the body's `success` flag when present.
            try
            {
                // Only a literal JSON false marks failure. A string or null success value leaves
                // ok unchanged, and ok && means a non-2xx status stays a failure even with
                // success:true.
                var doc = JsonSerializer.Deserialize<JsonElement>(respBody);
                if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("success", out var sEl))
                    ok = ok && sEl.ValueKind != JsonValueKind.False;
            }
            catch (Exception ex) { Caught.Note("ApiClient.cs:markread-parse", ex); }

            // Failures are reported to Caught.Note with the status and a shortened body, and the
            // method still returns false.
            if (!ok)
            {
                Caught.Note("ApiClient.cs:markread-fail",
                    new InvalidOperationException($"HTTP {resp.StatusCode}: {Trim(respBody)}"));
            }
            return ok;
        }
        catch (Exception ex) { Caught.Note("ApiClient.cs:markread", ex); return false; }
    }

    /// <summary>
    /// Caps text at 200 characters for notes. A 250-character body becomes its first 200 characters
    /// plus "...", 203 in all.
    /// </summary>
    private static string Trim(string s) => s.Length > 200 ? s[..200] + "..." : s;

    /// <summary>
    /// Posts a text message with a new GUID id, an ISO 8601 round-trip UTC timestamp and status
    /// "delivered". Only the HTTP status is checked; the body's success flag is ignored, unlike in
    /// PostSyncAsync.
    /// </summary>
    public async Task<bool> SendMessageAsync(string conversationId, string content)
    {
        if (_currentUser == null) return false;
        try
        {
            var id = Guid.NewGuid().ToString();
            var payload = JsonSerializer.Serialize(new
            {
                type = "SEND_MESSAGE",
                payload = new
                {
                    id,
                    conversation_id = conversationId,
                    sender_user_id = _currentUser.Id,
                    content = content,
                    type = "text",
                    created_at = DateTime.UtcNow.ToString("o"),
                    status = "delivered"
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Same envelope as SendMessageAsync plus a message type and metadata. The inner "type" is the
    /// message kind and the outer "type" is the sync action. System.Text.Json writes null
    /// properties by default, so absent metadata is sent as null.
    /// </summary>
    public async Task<bool> SendTypedMessageAsync(string conversationId, string content, string type = "text", object? metadata = null)
    {
        if (_currentUser == null) return false;
        try
        {
            var id = Guid.NewGuid().ToString();
            var payload = JsonSerializer.Serialize(new
            {
                type = "SEND_MESSAGE",
                payload = new
                {
                    id,
                    conversation_id = conversationId,
                    sender_user_id = _currentUser.Id,
                    content,
                    type,
                    metadata,
                    created_at = DateTime.UtcNow.ToString("o"),
                    status = "delivered"
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// A null per-contact map is sent as an empty object, so the server always receives a map. The
    /// result follows PostSyncAsync's rules.
    /// </summary>
    public async Task<bool> SetAwayMessageAsync(string message, System.Collections.Generic.Dictionary<string, string>? perContact = null)
    {
        if (CurrentUser == null) return false;
        try
        {
            return await PostSyncAsync(new
            {
                type = "AWAY_MESSAGE_SET",
                payload = new
                {
                    user_id = CurrentUser.Id,
                    away_message = message,
                    away_message_per_contact = perContact ?? new System.Collections.Generic.Dictionary<string, string>()
                }
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Asks for another user's away message as seen by peerId. The HTTP status is not checked: any
    /// reply without a "result" object gives an empty message and an empty map, and so does any
    /// error.
    /// </summary>
    public async Task<(string message, System.Collections.Generic.Dictionary<string, string> perContact)> GetAwayMessageAsync(string targetUserId, string peerId)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "AWAY_MESSAGE_GET",
                payload = new { user_id = targetUserId, peer_id = peerId }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var perContact = new System.Collections.Generic.Dictionary<string, string>();
            string msg = "";
            if (doc.RootElement.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.Object)
            {
                if (r.TryGetProperty("away_message", out var am)) msg = am.GetString() ?? "";
                if (r.TryGetProperty("away_message_per_contact", out var pc) && pc.ValueKind == JsonValueKind.Object)
                {
                    // JSON null values become empty strings. A value that is not a string makes
                    // GetString throw, and the catch then discards the whole result.
                    foreach (var p in pc.EnumerateObject()) perContact[p.Name] = p.Value.GetString() ?? "";
                }
            }
            return (msg, perContact);
        }
        catch { return ("", new System.Collections.Generic.Dictionary<string, string>()); }
    }

    /// <summary>
    /// Returns how many recipients the server reports as sent and requested. Requested defaults to
    /// the number of ids passed, so three ids and a reply of {"result":{"sent":2}} give (2, 3).
    /// </summary>
    public async Task<(int sent, int requested)> BroadcastMessageAsync(string text, System.Collections.Generic.List<string> recipientIds)
    {
        if (CurrentUser == null) return (0, 0);
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "BROADCAST_MESSAGE",
                payload = new
                {
                    from_user_id = CurrentUser.Id,
                    text,
                    recipient_user_ids = recipientIds
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            int sent = 0, requested = recipientIds.Count;
            var result = doc.RootElement;
            // The counts may sit under "result" or directly on the root. A count that is not an
            // int32 makes GetInt32 throw, which the catch turns into (0, count).
            if (result.TryGetProperty("result", out var r)) result = r;
            if (result.ValueKind == JsonValueKind.Object)
            {
                if (result.TryGetProperty("sent", out var s)) sent = s.GetInt32();
                if (result.TryGetProperty("requested", out var rq)) requested = rq.GetInt32();
            }
            return (sent, requested);
        }
        catch { return (0, recipientIds.Count); }
    }

    /// <summary>
    /// Posts a message to a room. Its id is "room-msg-" followed by the current Unix time in
    /// milliseconds, and the whole current profile is embedded as the author.
    /// </summary>
    public async Task<bool> SendRoomMessageAsync(string roomId, string content)
    {
        if (_currentUser == null) return false;
        try
        {
            var msgId = $"room-msg-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            var payload = JsonSerializer.Serialize(new
            {
                type = "SEND_ROOM_MESSAGE",
                payload = new
                {
                    room_id = roomId,
                    message = new
                    {
                        id = msgId,
                        room_id = roomId,
                        sender_user_id = _currentUser.Id,
                        content,
                        created_at = DateTime.UtcNow.ToString("o"),
                        author = _currentUser
                    }
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// First sends an ordinary chat message with content "&lt;BUZZ!!!&gt;", then a SEND_BUZZ event.
    /// The outcomes of both requests are ignored. Because SendMessageAsync catches its own errors,
    /// only an exception from the second send makes this return false.
    /// </summary>
    public async Task<bool> SendBuzzAsync(string conversationId, string toUserId)
    {
        if (_currentUser == null) return false;
        try
        {
            await SendMessageAsync(conversationId, "<BUZZ!!!>");
            var payload = JsonSerializer.Serialize(new
            {
                type = "SEND_BUZZ",
                payload = new { from_user_id = _currentUser.Id, to_user_id = toUserId, from_name = _currentUser.DisplayName }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            await _http.SendAsync(req);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Requests a suggested reply for a question and its message history from /api/ai. A 2xx reply
    /// must carry a non-blank string in "result". If "result" is not a string, GetString throws and
    /// the outer catch reports the exception text as a connection failure.
    /// </summary>
    public async Task<AiAnswer> AskAiAsync(string question, System.Collections.Generic.List<string> history)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                task = "suggest_reply",
                question = question,
                message_history = history
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/ai") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // Non-2xx statuses are mapped to user-facing text by ReadAiError.
                return AiAnswer.Fail(ReadAiError(json, resp.StatusCode));
            }
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("result", out var r))
            {
                var text = r.GetString();
                return string.IsNullOrWhiteSpace(text)
                    ? AiAnswer.Fail("Asistentul AI nu a returnat niciun text.")
                    : AiAnswer.Success(text!);
            }
            return AiAnswer.Fail("Răspunsul asistentului AI a fost neînțeles.");
        }
        catch (Exception ex) { return AiAnswer.Fail("Nu pot contacta serverul: " + ex.Message); }
    }

    /// <summary>
    /// 401 and 429 get fixed texts without the body being read. Other statuses use the body's
    /// non-blank "error" string, or a generic text when the body is not JSON or has none.
    /// </summary>
    private static string ReadAiError(string body, System.Net.HttpStatusCode status)
    {
        if (status == System.Net.HttpStatusCode.Unauthorized)
            return "Sesiunea a expirat. Reautentifică-te și încearcă din nou.";
        if (status == System.Net.HttpStatusCode.TooManyRequests)
            return "Prea multe cereri AI. Așteaptă puțin și încearcă din nou.";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e))
            {
                var msg = e.GetString();
                if (!string.IsNullOrWhiteSpace(msg)) return msg;
            }
        }
        catch (Exception ex) { Caught.Note("ApiClient.cs:672", ex); }
        return "Asistentul AI nu este disponibil momentan.";
    }

    /// <summary>
    /// Sends ADD_REACTION for either direction of the toggle. Unlike most actions it does not
    /// require a logged-in user; without one, user_id is sent as an empty string.
    /// </summary>
    public async Task<bool> ToggleReactionAsync(string messageId, string emoji)
    {
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(emoji)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "ADD_REACTION", payload = new { message_id = messageId, user_id = CurrentUser?.Id ?? "", emoji } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> UpdatePresenceAsync(string status, string statusMessage)
    {
        if (_currentUser == null) return false;
        try
        {
            // The local profile is updated before the request, so it keeps the new values even if
            // the server rejects them.
            _currentUser.PresenceStatus = status;
            _currentUser.StatusMessage = statusMessage;
            var payload = JsonSerializer.Serialize(new { type = "UPDATE_PRESENCE", payload = new { user_id = _currentUser.Id, status, status_message = statusMessage } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> SendFriendRequestAsync(string receiverUserId, string message = "")
    {
        if (_currentUser == null) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "SEND_FRIEND_REQUEST", payload = new { sender_user_id = _currentUser.Id, receiver_user_id = receiverUserId, message } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> AcceptFriendRequestAsync(string requestId)
    {
        if (_currentUser == null) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "ACCEPT_FRIEND_REQUEST", payload = new { request_id = requestId } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Local fields change before sending, and the avatar is replaced locally only when a non-empty
    /// URL is given, although the payload always carries avatarUrl as passed. Name, status and
    /// avatar are sent under several key spellings. The remaining profile fields are copied from
    /// the current profile, so their local values overwrite the server's.
    /// </summary>
    public async Task<bool> UpdateProfileAsync(string displayName, string statusMessage, string avatarUrl = "")
    {
        if (_currentUser == null) return false;
        try
        {
            _currentUser.DisplayName = displayName;
            _currentUser.StatusMessage = statusMessage;
            if (!string.IsNullOrEmpty(avatarUrl)) _currentUser.AvatarUrl = avatarUrl;
            var payload = JsonSerializer.Serialize(new
            {
                type = "UPDATE_PROFILE",
                payload = new
                {
                    user_id = _currentUser.Id,
                    name = displayName,
                    display_name = displayName,
                    status_message = statusMessage,
                    statusMessage,
                    avatar_url = avatarUrl,
                    avatarUrl,
                    bio = _currentUser.Bio,
                    about_me = _currentUser.AboutMe,
                    city = _currentUser.City,
                    country = _currentUser.Country,
                    hometown = _currentUser.Hometown,
                    birthday = _currentUser.BirthDate,
                    gender = _currentUser.Gender,
                    zip_code = _currentUser.ZipCode,
                    relationship_status = _currentUser.RelationshipStatus,
                    looking_for = _currentUser.LookingFor,
                    occupation = _currentUser.Occupation,
                    school = _currentUser.School,
                    pets = _currentUser.Pets,
                    mood = _currentUser.Mood,
                    mood_emoji = _currentUser.MoodEmoji,
                    interests = _currentUser.Interests,
                    favourites = _currentUser.Favourites
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sends e-mail/name pairs so the server can issue friend requests. Counts are read from "data"
    /// or the root, with defaults of 0 sent and scanned equal to the entry count; any error,
    /// including a non-JSON reply, gives (0, count).
    /// </summary>
    public async Task<(int sent, int scanned)> ImportContactsByEmailAsync(System.Collections.Generic.List<(string email, string name)> entries)
    {
        var me = _currentUser;
        if (me == null) return (0, 0);
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "IMPORT_FRIEND_REQUESTS",
                payload = new
                {
                    sender_user_id = me.Id,
                    contacts = entries.Select(e => new { email = e.email, name = e.name }).ToList()
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            int sent = 0, scanned = entries.Count;
            var result = doc.RootElement;
            if (result.TryGetProperty("data", out var r)) result = r;
            if (result.ValueKind == JsonValueKind.Object)
            {
                if (result.TryGetProperty("sent", out var s)) sent = s.GetInt32();
                if (result.TryGetProperty("scanned", out var sc)) scanned = sc.GetInt32();
            }
            return (sent, scanned);
        }
        catch { return (0, entries.Count); }
    }

    /// <summary>
    /// The wall, comment and emoticon actions go through PostSyncAsync, so a 2xx reply with
    /// success:false counts as failure here. The post id is generated on the client.
    /// </summary>
    public async Task<bool> AddWallPostAsync(string wallOwnerId, string content, string imageUrl = "", string mood = "")
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            var payload = new
            {
                type = "WALL_POST_CREATE",
                payload = new { id = System.Guid.NewGuid().ToString(), wall_owner_id = wallOwnerId, author_id = me.Id, content, image_url = imageUrl, mood }
            };
            return await PostSyncAsync(payload);
        }
        catch { return false; }
    }

    /// <summary>
    /// The requester id is the current user's Id; the payload carries no other ownership data.
    /// </summary>
    public async Task<bool> DeleteWallPostAsync(string postId)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "WALL_POST_DELETE", payload = new { post_id = postId, requester_id = me.Id } });
        }
        catch { return false; }
    }

    public async Task<bool> ToggleWallLikeAsync(string postId)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "WALL_LIKE", payload = new { post_id = postId, user_id = me.Id } });
        }
        catch { return false; }
    }

    public async Task<bool> AddWallCommentAsync(string postId, string content)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "WALL_COMMENT_ADD", payload = new { post_id = postId, author_id = me.Id, content } });
        }
        catch { return false; }
    }

    public async Task<bool> DeleteWallCommentAsync(string postId, string commentId)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "WALL_COMMENT_DELETE", payload = new { post_id = postId, comment_id = commentId, requester_id = me.Id } });
        }
        catch { return false; }
    }

    public async Task<bool> AddCustomEmoticonAsync(string shortcut, string imageUrl)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "CUSTOM_EMOTICON_ADD", payload = new { id = System.Guid.NewGuid().ToString(), user_id = me.Id, shortcut, image_url = imageUrl } });
        }
        catch { return false; }
    }

    public async Task<bool> DeleteCustomEmoticonAsync(string id)
    {
        var me = _currentUser;
        if (me == null) return false;
        try
        {
            return await PostSyncAsync(new { type = "CUSTOM_EMOTICON_DELETE", payload = new { id, requester_id = me.Id } });
        }
        catch { return false; }
    }

    /// <summary>
    /// The story id is generated on the client. Only the HTTP status is checked. The inner "type"
    /// is the story kind, and the outer "type" is the sync action.
    /// </summary>
    public async Task<bool> CreateStoryAsync(string type, string content, string background = "", string textColor = "#FFFFFF", string style = "normal", string backgroundUrl = "", string caption = "", string music = "")
    {
        if (_currentUser == null) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = "STORY_CREATE",
                payload = new { id = System.Guid.NewGuid().ToString(), user_id = _currentUser.Id, type, content, background, text_color = textColor, style, background_url = backgroundUrl, caption, music }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> DeleteStoryAsync(string storyId)
    {
        if (_currentUser == null) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "STORY_DELETE", payload = new { story_id = storyId, user_id = _currentUser.Id } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns no result. A missing user skips the request, and exceptions go to Caught.Note, so a
    /// failed view record is invisible to the caller.
    /// </summary>
    public async Task MarkStoryViewedAsync(string storyId)
    {
        if (_currentUser == null) return;
        try
        {
            var payload = JsonSerializer.Serialize(new { type = "STORY_VIEW", payload = new { story_id = storyId, user_id = _currentUser.Id } });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            await _http.SendAsync(req);
        }
        catch (Exception ex) { Caught.Note("ApiClient.cs:1141", ex); }
    }

    /// <summary>
    /// The flag only picks the action name; blocking and unblocking send the same payload.
    /// </summary>
    public async Task<bool> BlockUserAsync(string blockedUserId, bool block)
    {
        if (_currentUser == null) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = block ? "BLOCK_USER" : "UNBLOCK_USER",
                payload = new { blocker_user_id = _currentUser.Id, blocked_user_id = blockedUserId }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Creates a group with the current user first as admin. The own id is skipped in the member
    /// list, but other duplicates are kept, so for current user A the list [A,B,B] gives [A admin,
    /// B member, B member].
    /// </summary>
    public async Task<bool> CreateGroupAsync(string title, System.Collections.Generic.List<string> memberUserIds)
    {
        if (_currentUser == null) return false;
        try
        {
            // Member entries use the keys "userId" and "role", unlike the snake_case keys
            // elsewhere in the payload.
            var members = new System.Collections.Generic.List<object>
            {
                new { userId = _currentUser.Id, role = "admin" }
            };
            foreach (var uid in memberUserIds)
            {
                if (uid != _currentUser.Id)
                    members.Add(new { userId = uid, role = "member" });
            }
            // The group id is "group-" followed by the current Unix time in milliseconds, assigned
            // on the client.
            var groupId = $"group-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            var payload = JsonSerializer.Serialize(new
            {
                type = "CREATE_GROUP",
                payload = new
                {
                    id = groupId,
                    title,
                    name = title,
                    is_group = true,
                    members,
                    membership_updated_by = _currentUser.Id
                }
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uploads a local file and returns the URL the server assigns. Existence, size and extension
    /// are checked before any bytes are read, and the whole file is then loaded into memory.
    /// </summary>
    public async Task<(bool ok, string url, string error)> UploadFileAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return (false, "", "Fisier inexistent.");
            var fi = new FileInfo(filePath);
            // The limit is 25 MiB, that is 26,214,400 bytes; larger files are refused without a
            // request.
            if (fi.Length > 25L * 1024 * 1024) return (false, "", "Fisierul depaseste 25 MB.");
            // Extension includes the dot and is lowercased, so ".EXE" matches ".exe". A file with
            // no extension yields "" and passes the check.
            var ext = fi.Extension.ToLowerInvariant();
            var blocked = new[] { ".exe",".bat",".cmd",".sh",".msi",".vbs",".scr",".ps1",".js",".jar",".com",".pif",".dll",".apk",".html",".htm",".svg" };
            if (blocked.Contains(ext)) return (false, "", "Tip de fisier blocat pentru securitate.");
            var bytes = await File.ReadAllBytesAsync(filePath);
            // BuildFile returns the finished multipart body and hands back, through contentType,
            // the header value the body was built for.
            var body = MultipartBody.BuildFile("file", fi.Name, "application/octet-stream", bytes, out var contentType);
            using var form = new ByteArrayContent(body);
            // The multipart boundary lives in contentType, so the header must be set from it
            // exactly.
            form.Headers.TryAddWithoutValidation("Content-Type", contentType);
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/upload") { Content = form };
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string hint = "";
                // The error hint is the JSON "error" string when present. For a non-JSON body it
                // is the first 200 characters of the body, and for JSON without an error it stays
                // empty.
                try { using var doc = JsonDocument.Parse(json); if (doc.RootElement.TryGetProperty("error", out var e)) hint = e.GetString() ?? ""; }
                catch { hint = json.Length > 200 ? json[..200] : json; }
                return (false, "", $"Upload esuat ({(int)resp.StatusCode})" + (hint.Length > 0 ? ": " + hint : ""));
            }
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A 2xx reply counts only when success is true and a url is present. Otherwise, or
                // when parsing fails, the caller gets the invalid-response text.
                if (root.TryGetProperty("success", out var ok) && ok.GetBoolean() && root.TryGetProperty("url", out var urlEl))
                    return (true, urlEl.GetString() ?? "", "");
            }
            catch (Exception ex) { Caught.Note("ApiClient.cs:1284", ex); }
            return (false, "", "Răspuns invalid de la server.");
        }
        catch (Exception ex) { return (false, "", "Eroare retea: " + ex.Message); }
    }

    /// <summary>
    /// Requests a relay ticket for a call to calleeUserId. The server must reply 2xx with success
    /// true.
    /// </summary>
    public async Task<(bool ok, RelayTicket? ticket, string error)> RequestRelayTicketAsync(string calleeUserId)
    {
        try
        {
            // Replace removes every "user-" substring, not just a prefix. Then leading '@' is
            // trimmed and the text lowercased, so "user-@Ana" becomes "ana". Without a logged-in
            // user the caller id is empty.
            var bubuId = (_currentUser?.UniqueId ?? "").Replace("user-", "").TrimStart('@').ToLowerInvariant();
            var payload = JsonSerializer.Serialize(new { calleeUserId, callerBubuId = bubuId });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/relay");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, null, $"Relay indisponibil ({(int)resp.StatusCode}).");
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var okEl) || !okEl.GetBoolean())
                return (false, null, "Relay refuzat.");
            // sessionId, ticket, relayHost and relayPort are required: GetProperty throws when one
            // is missing, and the catch reports it as a network error. caller and callee are
            // optional and default to "".
            var t = new RelayTicket
            {
                SessionId = root.GetProperty("sessionId").GetString() ?? "",
                Ticket = root.GetProperty("ticket").GetString() ?? "",
                RelayHost = root.GetProperty("relayHost").GetString() ?? "",
                RelayPort = root.GetProperty("relayPort").GetInt32(),
                Caller = root.TryGetProperty("caller", out var cEl) ? cEl.GetString() ?? "" : "",
                Callee = root.TryGetProperty("callee", out var dEl) ? dEl.GetString() ?? "" : "",
            };
            return (true, t, "");
        }
        catch (Exception ex) { return (false, null, "Eroare retea: " + ex.Message); }
    }

    /// <summary>
    /// Connection details filled by RequestRelayTicketAsync; the string fields start as empty
    /// strings.
    /// </summary>
    public sealed class RelayTicket
    {
        public string SessionId { get; set; } = "";
        public string Ticket    { get; set; } = "";
        public string RelayHost { get; set; } = "";
        public int    RelayPort { get; set; }
        public string Caller    { get; set; } = "";
        public string Callee    { get; set; } = "";
    }

    /// <summary>
    /// Forwards a call signal whose action name becomes the envelope type, with the payload sent
    /// unchanged. No login is required, and only the HTTP status decides the result.
    /// </summary>
    public async Task<bool> SendOwnCallSignalAsync(string action, object payload)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { type = action, payload = payload });
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/sync");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (!string.IsNullOrEmpty(_token)) req.Headers.Add("x-session-token", _token);
            var resp = await _http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
