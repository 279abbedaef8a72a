// Stand-in server for tests and local runs: the in-memory state, the GET /api/sync snapshot and
// every POST /api/sync action the client sends (contract: shared spec server-api.md 2.4, 2.5,
// 2.12, 2.13; JSON names as src/ApiModels.cs and src/Models.cs read them).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalriTro.Server;

sealed class User
{
    public string Id = "", UniqueId = "", Email = "";
    public string Password = "";
    public JsonObject Profile = new();
    public DateTime LastSeen;
    public bool IsBot;
    public string AwayMessage = "";
    public JsonObject AwayPerContact = new();
    public readonly HashSet<string> Friends = new();
}

sealed class Member { public string Id = "", UserId = "", Role = "member"; public string? LastReadAt; }
sealed class Conversation { public string Id = "", Type = "direct", Name = "", CreatedAt = "", UpdatedAt = ""; public List<Member> Members = new(); }
sealed class Reaction { public string Id = "", MessageId = "", UserId = "", Emoji = ""; }
sealed class Message { public string Id = "", ConversationId = "", SenderId = "", Content = "", Type = "text", CreatedAt = ""; public JsonNode? Metadata; public List<Reaction> Reactions = new(); }
sealed class RoomMessage { public string Id = "", RoomId = "", SenderId = "", Content = "", CreatedAt = ""; }
sealed class FriendRequest { public string Id = "", SenderId = "", ReceiverId = "", Status = "pending", CreatedAt = ""; }
sealed class Story { public string Id = "", UserId = "", Type = "", Content = "", Background = "", TextColor = "", Style = "", BackgroundUrl = "", Caption = "", Music = "", CreatedAt = ""; public DateTime Expires; public List<string> Viewers = new(); }
sealed class WallComment { public string Id = "", AuthorId = "", Content = "", CreatedAt = ""; }
sealed class WallPost { public string Id = "", WallOwnerId = "", AuthorId = "", Content = "", ImageUrl = "", Mood = "", CreatedAt = ""; public List<string> Likes = new(); public List<WallComment> Comments = new(); }
sealed class Emoticon { public string Id = "", UserId = "", Shortcut = "", ImageUrl = "", CreatedAt = ""; }

sealed class Store
{
    public const string AiUniqueId = "callatec_ai";
    static readonly string[] ProfileKeys =
    {
        "display_name", "status_message", "avatar_url", "bio", "about_me", "city", "country", "hometown", "birth_date",
        "gender", "zipcode", "relationship_status", "looking_for", "occupation", "school", "pets", "mood", "mood_emoji",
    };

    readonly object _lock = new();
    readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);   // by Id
    readonly Dictionary<string, User> _tokens = new();
    readonly Dictionary<string, Conversation> _convs = new();
    readonly List<Message> _messages = new();
    readonly List<RoomMessage> _roomMessages = new();
    readonly List<FriendRequest> _requests = new();
    readonly List<(string Blocker, string Blocked)> _blocks = new();
    readonly List<Story> _stories = new();
    readonly List<WallPost> _wall = new();
    readonly List<Emoticon> _emoticons = new();
    readonly Dictionary<string, (string Caller, string Callee)> _calls = new();
    readonly Relay _relay;
    readonly Action<string, object> _push;

    public Store(Relay relay, Action<string, object> push)
    {
        _relay = relay;
        _push = push;
        // The built-in AI contact exists as a profile so its conversation can be opened.
        var ai = NewUser(AiUniqueId, "Bubu AI Assistant", "");
        ai.IsBot = true;
        ai.Profile["status_message"] = "Asistentul tău inteligent";
    }

    public static string Now() => DateTime.UtcNow.ToString("o");
    static string NewId() => Guid.NewGuid().ToString();

    // ---------- accounts ----------

    User NewUser(string uniqueId, string displayName, string email)
    {
        var u = new User { Id = "user-" + uniqueId, UniqueId = uniqueId, Email = email, LastSeen = DateTime.UtcNow };
        u.Profile = new JsonObject
        {
            ["id"] = u.Id, ["unique_id"] = uniqueId, ["email"] = email, ["presence_status"] = "online", ["role"] = "user",
            ["interests"] = null, ["favourites"] = null,
        };
        foreach (var k in ProfileKeys) u.Profile[k] = "";
        u.Profile["display_name"] = displayName;
        u.Profile["gender"] = "undisclosed";
        u.Profile["relationship_status"] = "undisclosed";
        _users[u.Id] = u;
        return u;
    }

    string NewToken(User u)
    {
        var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _tokens[t] = u;
        return t;
    }

    public (int status, object body) Register(string bubuId, string displayName, string email, string password)
    {
        var uid = bubuId.Trim().TrimStart('@').ToLowerInvariant();
        email = email.Trim();
        lock (_lock)
        {
            if (uid.Length < 3 || uid.Length > 32 || !uid.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.'))
                return (400, Fail("ID-ul Bubu trebuie să aibă 3–32 caractere: litere, cifre, „_” sau „.”."));
            if (password.Length < 8) return (400, Fail("Parola trebuie să aibă cel puțin 8 caractere."));
            if (email.Length > 0 && !email.Contains('@')) return (400, Fail("Adresa de e-mail nu este validă."));
            if (_users.ContainsKey("user-" + uid)) return (409, Fail("ID-ul Bubu este deja folosit."));
            if (email.Length > 0 && _users.Values.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                return (409, Fail("Există deja un cont cu acest e-mail."));
            var user = NewUser(uid, string.IsNullOrWhiteSpace(displayName) ? uid : displayName.Trim(), email);
            user.Password = password;
            return (200, new { success = true, needs_activation = false, token = NewToken(user), user = user.Profile.DeepClone() });
        }
    }

    public object Login(string bubuId, string password)
    {
        lock (_lock)
        {
            var u = Find(bubuId);
            if (u == null || u.IsBot || u.Password != password)
                return Fail("ID Bubu sau parolă greșită.");
            u.LastSeen = DateTime.UtcNow;
            return new { success = true, token = NewToken(u), user = u.Profile.DeepClone() };
        }
    }

    public (int status, object body) ChangePassword(User u, string current, string next)
    {
        lock (_lock)
        {
            if (u.Password != current) return (400, Fail("Parola curentă este greșită."));
            if (next.Length < 8) return (400, Fail("Parola nouă trebuie să aibă cel puțin 8 caractere."));
            u.Password = next;
            return (200, new { success = true });
        }
    }

    /// <summary>The user of a token, or null. Every authenticated request counts as presence.</summary>
    public User? ByToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (_lock)
        {
            if (!_tokens.TryGetValue(token, out var u)) return null;
            u.LastSeen = DateTime.UtcNow;
            return u;
        }
    }

    /// <summary>A user by id ("user-x"), unique id ("x" or "@x") or e-mail.</summary>
    public User? Find(string? key)
    {
        key = (key ?? "").Trim().TrimStart('@');
        if (key.Length == 0) return null;
        lock (_lock)
        {
            if (_users.TryGetValue(key, out var u) || _users.TryGetValue("user-" + key, out u)) return u;
            return key.Contains('@') ? _users.Values.FirstOrDefault(x => x.Email.Equals(key, StringComparison.OrdinalIgnoreCase)) : null;
        }
    }

    static object Fail(string error) => new { success = false, error };

    // ---------- ids (spec 2.12) ----------

    /// <summary>Same as the client's ApiClient.ToValidUuid (src/ApiClient.cs:273).</summary>
    public static string ToValidUuid(string str)
    {
        if (string.IsNullOrEmpty(str)) return "00000000-0000-4000-8000-000000000000";
        if (Guid.TryParse(str, out var g)) return g.ToString().ToLowerInvariant();
        uint p1 = 2166136261, p2 = 2654435769, p3 = 1540483477, p4 = 668265263;
        foreach (char cc in str)
        {
            p1 = (p1 ^ cc) * 16777619;
            p2 = (p2 ^ ((uint)cc << 1)) * 2246822507;
            p3 = (p3 ^ ((uint)cc << 2)) * 3266489909;
            p4 = (p4 ^ ((uint)cc << 3)) * 668265261;
        }
        var s4 = ((p3 & 0x3f) + 0x80).ToString("x2") + ((p3 >> 8) & 0xff).ToString("x2");
        return $"{p1:x8}-{p2 & 0xffff:x4}-4{(p2 >> 16) & 0x0fff:x3}-{s4}-{p4:x8}{(p3 >> 16) & 0xffff:x4}";
    }

    static string DirectId(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? ToValidUuid("direct:" + a + ":" + b) : ToValidUuid("direct:" + b + ":" + a);

    Conversation GetOrCreateDirect(string id, User a, User b)
    {
        if (_convs.TryGetValue(id, out var c)) return c;
        var now = Now();
        c = new Conversation { Id = id, CreatedAt = now, UpdatedAt = now };
        foreach (var u in a == b ? new[] { a } : new[] { a, b }) c.Members.Add(new Member { Id = NewId(), UserId = u.Id });
        _convs[id] = c;
        return c;
    }

    /// <summary>
    /// A known conversation, or a direct one created from the client's deterministic id
    /// (ToValidUuid("direct:a:b")) or from "conv-direct-&lt;unique_id&gt;". Null for anything else
    /// (room ids).
    /// </summary>
    Conversation? ResolveConversation(User me, string id)
    {
        if (_convs.TryGetValue(id, out var c)) return c;
        if (id.StartsWith("conv-direct-"))
        {
            var peer = Find(id.Substring("conv-direct-".Length));
            return peer == null ? null : GetOrCreateDirect(DirectId(me.Id, peer.Id), me, peer);
        }
        var other = _users.Values.FirstOrDefault(p => DirectId(me.Id, p.Id) == id);
        return other == null ? null : GetOrCreateDirect(id, me, other);
    }

    static bool IsMember(Conversation c, User u) => c.Members.Any(m => m.UserId == u.Id);

    // ---------- GET /api/sync ----------

    JsonObject ProfileView(User u, User me)
    {
        var p = u.Profile.DeepClone().AsObject();
        if (u != me) p.Remove("email");
        p["presence_status"] = Presence(u);
        return p;
    }

    /// <summary>The presence others see: the one the user set, or "offline" after 60 s without a request.</summary>
    static string Presence(User u) =>
        !u.IsBot && DateTime.UtcNow - u.LastSeen > TimeSpan.FromSeconds(60) ? "offline" : u.Profile["presence_status"]?.ToString() ?? "online";

    bool RoomVisible(string roomId, User me) => !_convs.TryGetValue(roomId, out var c) || IsMember(c, me);

    public object Snapshot(User me)
    {
        lock (_lock)
        {
            // Whom I block is out of my sight: their profile and our direct conversation.
            var blocked = _blocks.Where(b => b.Blocker == me.Id).Select(b => b.Blocked).ToHashSet();
            var myConvs = _convs.Values.Where(c => IsMember(c, me) && !(c.Type == "direct" && c.Members.Any(m => blocked.Contains(m.UserId)))).ToList();
            var convIds = myConvs.Select(c => c.Id).ToHashSet();
            var myRequests = _requests.Where(r => r.SenderId == me.Id || r.ReceiverId == me.Id).ToList();
            var circle = new HashSet<string>(me.Friends) { me.Id };
            var visible = new HashSet<string>(circle);
            visible.UnionWith(_users.Values.Where(u => u.IsBot).Select(u => u.Id));
            visible.UnionWith(myRequests.Where(r => r.ReceiverId == me.Id && r.Status == "pending").Select(r => r.SenderId));
            visible.UnionWith(myConvs.SelectMany(c => c.Members.Select(m => m.UserId)));
            visible.ExceptWith(blocked);
            var views = visible.Where(_users.ContainsKey).ToDictionary(id => id, id => ProfileView(_users[id], me));
            JsonNode? View(string id) => views.TryGetValue(id, out var v) ? v.DeepClone() : null;
            var now = DateTime.UtcNow;
            return new
            {
                success = true,
                data = new
                {
                    profiles = views.Values,
                    conversations = myConvs.Select(c => new
                    {
                        id = c.Id, type = c.Type, name = c.Name, theme = "default", created_at = c.CreatedAt, updated_at = c.UpdatedAt,
                        members = c.Members.Select(m => new { id = m.Id, conversation_id = c.Id, user_id = m.UserId, role = m.Role, last_read_at = m.LastReadAt, profile = View(m.UserId) }),
                    }),
                    messages = _messages.Where(m => convIds.Contains(m.ConversationId)).Select(m => new
                    {
                        id = m.Id, conversation_id = m.ConversationId, sender_id = m.SenderId, content = m.Content, type = m.Type,
                        created_at = m.CreatedAt, status = "delivered", metadata = m.Metadata?.DeepClone(),
                        reactions = m.Reactions.Select(r => new { id = r.Id, message_id = r.MessageId, user_id = r.UserId, emoji = r.Emoji }),
                    }),
                    roomMessages = _roomMessages.Where(m => RoomVisible(m.RoomId, me)).Select(m => new
                    {
                        id = m.Id, room_id = m.RoomId, channel_id = "", sender_id = m.SenderId, content = m.Content, created_at = m.CreatedAt,
                        sender = _users.TryGetValue(m.SenderId, out var s) ? ProfileView(s, me) : null,
                    }),
                    friendRequests = myRequests.Select(r => new { id = r.Id, sender_id = r.SenderId, receiver_id = r.ReceiverId, status = r.Status, created_at = r.CreatedAt }),
                    rooms = Array.Empty<object>(),
                    blocks = _blocks.Where(b => b.Blocker == me.Id).Select(b => new { blocker_id = b.Blocker, blocked_id = b.Blocked }),
                    stories = _stories.Where(s => s.Expires > now && circle.Contains(s.UserId)).Select(s => new
                    {
                        id = s.Id, user_id = s.UserId, type = s.Type, content = s.Content, background = s.Background, text_color = s.TextColor,
                        style = s.Style, background_url = s.BackgroundUrl, caption = s.Caption, music = s.Music, created_at = s.CreatedAt,
                        expires_at = s.Expires.ToString("o"), viewers = s.Viewers,
                    }),
                    wallPosts = _wall.Where(w => circle.Contains(w.WallOwnerId) || w.AuthorId == me.Id).Select(w => new
                    {
                        id = w.Id, wall_owner_id = w.WallOwnerId, author_id = w.AuthorId, content = w.Content, image_url = w.ImageUrl, mood = w.Mood,
                        created_at = w.CreatedAt, likes = w.Likes,
                        comments = w.Comments.Select(k => new { id = k.Id, author_id = k.AuthorId, content = k.Content, created_at = k.CreatedAt }),
                    }),
                    customEmoticons = _emoticons.Select(e => new { id = e.Id, user_id = e.UserId, shortcut = e.Shortcut, image_url = e.ImageUrl, created_at = e.CreatedAt }),
                },
            };
        }
    }

    // ---------- POST /api/sync ----------

    static string S(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static readonly (int, object) Ok = (200, new { success = true });
    static (int, object) Err(int status, string error) => (status, Fail(error));

    public (int status, object body) Apply(User me, string type, JsonElement p)
    {
        lock (_lock)
        {
            switch (type)
            {
                case "SEND_MESSAGE": return SendMessage(me, S(p, "conversation_id"), S(p, "id"), S(p, "content"), S(p, "type"),
                    p.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object ? JsonNode.Parse(md.GetRawText()) : null);
                case "READ_RECEIPT": return ReadReceipt(me, S(p, "conversation_id"), S(p, "member_user_id"));
                case "ADD_REACTION": return ToggleReaction(me, S(p, "message_id"), S(p, "emoji"));
                case "SEND_ROOM_MESSAGE":
                {
                    var m = p.TryGetProperty("message", out var mm) ? mm : default;
                    var room = S(p, "room_id").Length > 0 ? S(p, "room_id") : S(m, "room_id");
                    if (room.Length == 0) return Err(400, "Lipsește camera.");
                    if (!RoomVisible(room, me)) return Err(403, "Nu ești membru al acestui grup.");
                    AddRoomMessage(me, room, S(m, "id"), S(m, "content"));
                    return Ok;
                }
                case "SEND_BUZZ": return Ok;   // the peer sees the "<BUZZ!!!>" message on its next sync
                case "AWAY_MESSAGE_SET":
                    me.AwayMessage = S(p, "away_message");
                    me.AwayPerContact = p.TryGetProperty("away_message_per_contact", out var pc) && pc.ValueKind == JsonValueKind.Object
                        ? JsonNode.Parse(pc.GetRawText())!.AsObject() : new JsonObject();
                    return Ok;
                case "AWAY_MESSAGE_GET":
                {
                    var target = Find(S(p, "user_id")) ?? me;
                    var per = target == me ? target.AwayPerContact.DeepClone() : new JsonObject();
                    if (target != me && target.AwayPerContact.TryGetPropertyValue(me.Id, out var mine)) per[me.Id] = mine?.DeepClone();
                    return (200, new { success = true, result = new { away_message = target.AwayMessage, away_message_per_contact = per } });
                }
                case "BROADCAST_MESSAGE":
                {
                    var ids = p.TryGetProperty("recipient_user_ids", out var r) && r.ValueKind == JsonValueKind.Array
                        ? r.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "").ToList() : new List<string>();
                    int sent = 0;
                    foreach (var peer in ids.Select(Find).Where(u => u != null && u != me).Distinct())
                        if (_convs.TryGetValue(DirectId(me.Id, peer!.Id), out var c)) { AddMessage(me, c, "", S(p, "text"), "text", null); sent++; }
                    return (200, new { success = true, result = new { sent, requested = ids.Count } });
                }
                case "UPDATE_PRESENCE":
                    me.Profile["presence_status"] = S(p, "status").Length > 0 ? S(p, "status") : "online";
                    me.Profile["status_message"] = S(p, "status_message");
                    return Ok;
                case "UPDATE_PROFILE": return UpdateProfile(me, p);
                case "SEND_FRIEND_REQUEST":
                {
                    var to = Find(S(p, "receiver_user_id"));
                    if (to == null || to == me || to.IsBot) return Err(404, "Utilizatorul nu a fost găsit.");
                    if (me.Friends.Contains(to.Id)) return Err(409, "Sunteți deja prieteni.");
                    RequestFriend(me, to);
                    return Ok;
                }
                case "IMPORT_FRIEND_REQUESTS":
                {
                    var list = p.TryGetProperty("contacts", out var cs) && cs.ValueKind == JsonValueKind.Array ? cs.EnumerateArray().ToList() : new List<JsonElement>();
                    int sent = 0;
                    foreach (var c in list)
                    {
                        var to = S(c, "email").Contains('@') ? Find(S(c, "email")) : null;
                        if (to != null && to != me && !me.Friends.Contains(to.Id) && RequestFriend(me, to)) sent++;
                    }
                    return (200, new { success = true, data = new { sent, scanned = list.Count } });
                }
                case "ACCEPT_FRIEND_REQUEST":
                {
                    var req = _requests.FirstOrDefault(r => r.Id == S(p, "request_id"));
                    if (req == null || req.ReceiverId != me.Id) return Err(404, "Cererea nu a fost găsită.");
                    req.Status = "accepted";
                    me.Friends.Add(req.SenderId);
                    _users[req.SenderId].Friends.Add(me.Id);
                    return Ok;
                }
                case "BLOCK_USER":
                {
                    var who = Find(S(p, "blocked_user_id"));
                    if (who == null || who == me) return Err(404, "Utilizatorul nu a fost găsit.");
                    if (!_blocks.Contains((me.Id, who.Id))) _blocks.Add((me.Id, who.Id));
                    return Ok;
                }
                case "UNBLOCK_USER":
                    _blocks.RemoveAll(b => b.Blocker == me.Id && b.Blocked == (Find(S(p, "blocked_user_id"))?.Id ?? S(p, "blocked_user_id")));
                    return Ok;
                case "CREATE_GROUP": return CreateGroup(me, p);
                case "STORY_CREATE":
                {
                    var now = DateTime.UtcNow;
                    _stories.Add(new Story
                    {
                        Id = FreshId(S(p, "id"), _stories.Select(s => s.Id)), UserId = me.Id, Type = S(p, "type").Length > 0 ? S(p, "type") : "text",
                        Content = S(p, "content"), Background = S(p, "background"), TextColor = S(p, "text_color"), Style = S(p, "style"),
                        BackgroundUrl = S(p, "background_url"), Caption = S(p, "caption"), Music = S(p, "music"),
                        CreatedAt = now.ToString("o"), Expires = now.AddHours(24),
                    });
                    return Ok;
                }
                case "STORY_DELETE":
                    return _stories.RemoveAll(s => s.Id == S(p, "story_id") && s.UserId == me.Id) > 0 ? Ok : Err(404, "Povestea nu a fost găsită.");
                case "STORY_VIEW":
                {
                    var s = _stories.FirstOrDefault(x => x.Id == S(p, "story_id"));
                    if (s == null) return Err(404, "Povestea nu a fost găsită.");
                    if (!s.Viewers.Contains(me.Id)) s.Viewers.Add(me.Id);
                    return Ok;
                }
                case "WALL_POST_CREATE":
                {
                    var owner = Find(S(p, "wall_owner_id"));
                    if (owner == null || (owner != me && !me.Friends.Contains(owner.Id))) return Err(403, "Poți scrie doar pe peretele tău sau al unui prieten.");
                    _wall.Add(new WallPost
                    {
                        Id = FreshId(S(p, "id"), _wall.Select(w => w.Id)), WallOwnerId = owner.Id, AuthorId = me.Id, Content = S(p, "content"),
                        ImageUrl = S(p, "image_url"), Mood = S(p, "mood"), CreatedAt = Now(),
                    });
                    return Ok;
                }
                case "WALL_POST_DELETE":
                    return _wall.RemoveAll(w => w.Id == S(p, "post_id") && (w.AuthorId == me.Id || w.WallOwnerId == me.Id)) > 0 ? Ok : Err(404, "Postarea nu a fost găsită.");
                case "WALL_LIKE":
                {
                    var w = _wall.FirstOrDefault(x => x.Id == S(p, "post_id"));
                    if (w == null) return Err(404, "Postarea nu a fost găsită.");
                    if (!w.Likes.Remove(me.Id)) w.Likes.Add(me.Id);
                    return Ok;
                }
                case "WALL_COMMENT_ADD":
                {
                    var w = _wall.FirstOrDefault(x => x.Id == S(p, "post_id"));
                    if (w == null) return Err(404, "Postarea nu a fost găsită.");
                    w.Comments.Add(new WallComment { Id = NewId(), AuthorId = me.Id, Content = S(p, "content"), CreatedAt = Now() });
                    return Ok;
                }
                case "WALL_COMMENT_DELETE":
                {
                    var w = _wall.FirstOrDefault(x => x.Id == S(p, "post_id"));
                    return w != null && w.Comments.RemoveAll(k => k.Id == S(p, "comment_id") && (k.AuthorId == me.Id || w.WallOwnerId == me.Id)) > 0
                        ? Ok : Err(404, "Comentariul nu a fost găsit.");
                }
                case "CUSTOM_EMOTICON_ADD":
                    if (S(p, "shortcut").Length == 0 || S(p, "image_url").Length == 0) return Err(400, "Lipsesc scurtătura sau imaginea.");
                    _emoticons.Add(new Emoticon { Id = FreshId(S(p, "id"), _emoticons.Select(e => e.Id)), UserId = me.Id, Shortcut = S(p, "shortcut"), ImageUrl = S(p, "image_url"), CreatedAt = Now() });
                    return Ok;
                case "CUSTOM_EMOTICON_DELETE":
                    return _emoticons.RemoveAll(e => e.Id == S(p, "id") && e.UserId == me.Id) > 0 ? Ok : Err(404, "Emoticonul nu a fost găsit.");
                case "OWN_CALL_INVITE":
                case "OWN_CALL_ACCEPT":
                case "OWN_CALL_END":
                case "OWN_CALL_REJECT":
                    return CallSignal(me, type, p);
                default:
                    return Err(400, "unknown type");
            }
        }
    }

    static string FreshId(string wanted, IEnumerable<string> taken) => wanted.Length > 0 && !taken.Contains(wanted) ? wanted : NewId();

    (int, object) SendMessage(User me, string convId, string id, string content, string type, JsonNode? metadata)
    {
        if (convId.Length == 0) return Err(400, "Lipsește conversația.");
        var conv = ResolveConversation(me, convId);
        if (conv == null)
        {
            // Not a conversation: a room id (dashboard rooms send files and audibles this way).
            AddRoomMessage(me, convId, id, content);
            return Ok;
        }
        if (!IsMember(conv, me)) return Err(403, "Nu ești membru al acestei conversații.");
        if (conv.Type == "direct" && conv.Members.Any(x => _blocks.Contains((x.UserId, me.Id)))) return Ok;   // blocked: reaches no one
        var m = AddMessage(me, conv, id, content, type.Length > 0 ? type : "text", metadata);
        // Group conversations open as rooms, which show room messages only.
        if (conv.Type == "group") AddRoomMessage(me, conv.Id, m.Id, content);
        if (conv.Type == "direct" && m.Type != "system")
            foreach (var peer in conv.Members.Select(x => Find(x.UserId)).Where(u => u != null && u != me))
            {
                // A user who is not online (away, busy, invisible or signed out) answers once with a
                // "system" auto-reply (the one set for this contact, else the general one), until
                // they write again themselves.
                if (Presence(peer!) == "online") continue;
                var text = peer!.AwayPerContact.TryGetPropertyValue(me.Id, out var own) && own?.ToString() is { Length: > 0 } o ? o : peer.AwayMessage;
                var last = _messages.LastOrDefault(x => x.ConversationId == conv.Id && x.SenderId == peer.Id);
                if (text.Length > 0 && last?.Type != "system") AddMessage(peer, conv, "", text, "system", null);
            }
        return Ok;
    }

    Message AddMessage(User me, Conversation conv, string id, string content, string type, JsonNode? metadata)
    {
        var now = Now();
        var m = new Message { Id = FreshId(id, _messages.Select(x => x.Id)), ConversationId = conv.Id, SenderId = me.Id, Content = content, Type = type, CreatedAt = now, Metadata = metadata };
        _messages.Add(m);
        conv.UpdatedAt = now;
        // The sender has read everything up to their own message.
        foreach (var mem in conv.Members.Where(x => x.UserId == me.Id)) mem.LastReadAt = now;
        return m;
    }

    void AddRoomMessage(User me, string roomId, string id, string content) =>
        _roomMessages.Add(new RoomMessage { Id = FreshId(id, _roomMessages.Select(x => x.Id)), RoomId = roomId, SenderId = me.Id, Content = content, CreatedAt = Now() });

    (int, object) ReadReceipt(User me, string convId, string memberId)
    {
        var conv = convId.Length > 0 ? ResolveConversation(me, convId) : null;
        if (conv == null) return Err(404, "Conversația nu a fost găsită.");
        var who = Find(memberId) ?? me;
        if (who != me) return Err(403, "Poți marca citirea doar pentru tine.");
        var mem = conv.Members.FirstOrDefault(m => m.UserId == me.Id);
        if (mem == null) return Err(403, "Nu ești membru al acestei conversații.");
        var now = Now();
        mem.LastReadAt = mem.LastReadAt != null && string.CompareOrdinal(now, mem.LastReadAt) <= 0
            ? DateTime.Parse(mem.LastReadAt, null, System.Globalization.DateTimeStyles.RoundtripKind).AddTicks(1).ToString("o") : now;
        return Ok;
    }

    (int, object) ToggleReaction(User me, string messageId, string emoji)
    {
        var m = _messages.FirstOrDefault(x => x.Id == messageId);
        if (m == null || !IsMember(_convs[m.ConversationId], me)) return Err(404, "Mesajul nu a fost găsit.");
        if (emoji.Length == 0) return Err(400, "Lipsește emoji-ul.");
        if (m.Reactions.RemoveAll(r => r.UserId == me.Id && r.Emoji == emoji) == 0)
            m.Reactions.Add(new Reaction { Id = NewId(), MessageId = m.Id, UserId = me.Id, Emoji = emoji });
        return Ok;
    }

    bool RequestFriend(User from, User to)
    {
        if (_requests.Any(r => r.Status == "pending" && r.SenderId == from.Id && r.ReceiverId == to.Id)) return false;
        _requests.Add(new FriendRequest { Id = NewId(), SenderId = from.Id, ReceiverId = to.Id, CreatedAt = Now() });
        return true;
    }

    (int, object) UpdateProfile(User me, JsonElement p)
    {
        var pr = me.Profile;
        // Write-side names the client sends for keys it reads back under another name (spec 2.13, 5.1).
        string Pick(params string[] keys) => keys.Select(k => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null).FirstOrDefault(v => v != null) ?? "";
        var name = Pick("display_name", "name");
        if (name.Trim().Length > 0) pr["display_name"] = name.Trim();
        pr["status_message"] = Pick("status_message", "statusMessage");
        var avatar = Pick("avatar_url", "avatarUrl");
        if (avatar.Length > 0) pr["avatar_url"] = avatar;   // empty means "keep" (ApiClient.cs:702-703)
        pr["birth_date"] = Pick("birth_date", "birthday");
        pr["zipcode"] = Pick("zipcode", "zip_code");
        foreach (var k in ProfileKeys.Except(new[] { "display_name", "status_message", "avatar_url", "birth_date", "zipcode" }))
            if (p.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Null) pr[k] = v.GetString() ?? "";
        foreach (var k in new[] { "interests", "favourites" })
            if (p.TryGetProperty(k, out var v)) pr[k] = v.ValueKind == JsonValueKind.Object ? JsonNode.Parse(v.GetRawText()) : null;
        return Ok;
    }

    (int, object) CreateGroup(User me, JsonElement p)
    {
        var title = S(p, "name").Length > 0 ? S(p, "name") : S(p, "title");
        var now = Now();
        var c = new Conversation { Id = FreshId(S(p, "id"), _convs.Keys), Type = "group", Name = title.Length > 0 ? title : "Grup", CreatedAt = now, UpdatedAt = now };
        c.Members.Add(new Member { Id = NewId(), UserId = me.Id, Role = "admin" });
        if (p.TryGetProperty("members", out var ms) && ms.ValueKind == JsonValueKind.Array)
            foreach (var m in ms.EnumerateArray())
            {
                var u = Find(S(m, "userId").Length > 0 ? S(m, "userId") : S(m, "user_id"));
                if (u != null && !IsMember(c, u)) c.Members.Add(new Member { Id = NewId(), UserId = u.Id });
            }
        _convs[c.Id] = c;
        return Ok;
    }

    // ---------- call signalling (spec 2.9, calls.md 1.3) ----------

    (int, object) CallSignal(User me, string type, JsonElement p)
    {
        var sid = S(p, "sessionId");
        if (type == "OWN_CALL_ACCEPT") return Ok;   // no client consumes it; the relay sees the callee join
        if (type == "OWN_CALL_INVITE")
        {
            var callee = Find(S(p, "calleeId"));
            if (callee == null || sid.Length == 0) return Err(404, "Destinatarul apelului nu a fost găsit.");
            if (_blocks.Contains((callee.Id, me.Id))) return Ok;   // blocked: it rings no one
            _calls[sid] = (me.Id, callee.Id);
            var ticket = _relay.CalleeTicket(sid, S(p, "ticket"));
            _push(callee.Id, new
            {
                type,
                payload = new
                {
                    toUserId = callee.Id, fromUserId = me.Id,
                    fromName = S(p, "callerName").Length > 0 ? S(p, "callerName") : me.Profile["display_name"]!.GetValue<string>(),
                    isVideo = p.TryGetProperty("isVideo", out var v) && v.ValueKind == JsonValueKind.True,
                    sessionId = sid, ticket, relayHost = S(p, "relayHost"),
                    relayPort = p.TryGetProperty("relayPort", out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : _relay.Port,
                },
            });
            return Ok;
        }
        // END names the other party calleeId; REJECT names it toUserId.
        var to = Find(type == "OWN_CALL_END" ? S(p, "calleeId") : S(p, "toUserId"))?.Id;
        if (to == null && _calls.TryGetValue(sid, out var call)) to = call.Caller == me.Id ? call.Callee : call.Caller;
        if (to == null || sid.Length == 0) return Err(404, "Apelul nu a fost găsit.");
        _push(to, new { type, payload = new { toUserId = to, fromUserId = me.Id, sessionId = sid } });
        return Ok;
    }
}
