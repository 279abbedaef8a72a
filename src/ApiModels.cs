/*
 * Defines the data shapes for the server's JSON replies, read and written by System.Text.Json
 * through their JsonPropertyName keys. They cover messages, conversations, rooms, friend requests,
 * blocks, stories, wall posts and custom emoticons, gathered into one SyncResponse, plus the
 * register and login replies. Most string properties sit on a backing field whose setter turns
 * null into that field's default, so a JSON null and a missing key both leave a usable value. A
 * few computed members turn the stored fields into display values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalriTro
{
    // --- Messages ---
    public class MessageItem
    {
        /// <summary>
        /// Each backing field starts at the value its setter falls back to, so an absent key and a
        /// key sent as null end the same way; here both give an empty Id.
        /// </summary>
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _conversationId = "";
        [JsonPropertyName("conversation_id")]
        public string ConversationId { get => _conversationId; set => _conversationId = value ?? ""; }

        private string _senderId = "";
        [JsonPropertyName("sender_id")]
        public string SenderId { get => _senderId; set => _senderId = value ?? ""; }

        private string _content = "";
        [JsonPropertyName("content")]
        public string Content { get => _content; set => _content = value ?? ""; }

        /// <summary>
        /// A message whose type is null or missing counts as plain text.
        /// </summary>
        private string _type = "text";
        [JsonPropertyName("type")]
        public string Type { get => _type; set => _type = value ?? "text"; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }

        /// <summary>
        /// Status likewise falls back to delivered when the reply sends null or leaves the key out.
        /// </summary>
        private string _status = "delivered";
        [JsonPropertyName("status")]
        public string Status { get => _status; set => _status = value ?? "delivered"; }

        [JsonPropertyName("sender")]
        public UserProfile? Sender { get; set; }

        /// <summary>
        /// Metadata is left null rather than defaulted when the reply has no metadata object, so
        /// readers must check it before reading DurationSec.
        /// </summary>
        [JsonPropertyName("metadata")]
        public MessageMetadata? Metadata { get; set; }

        /// <summary>
        /// Reactions starts as an empty list, so a reply without reactions can be looped over with
        /// no null check; an explicit JSON null still replaces it with null.
        /// </summary>
        [JsonPropertyName("reactions")]
        public List<MessageReaction> Reactions { get; set; } = new();
    }

    // --- Conversations ---
    public class ConversationItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        /// <summary>
        /// Direct is the default kind. IsGroup reads and writes this same field, so setting IsGroup
        /// to false turns any other type into direct.
        /// </summary>
        private string _type = "direct";
        [JsonPropertyName("type")]
        public string Type { get => _type; set => _type = value ?? "direct"; }

        private string _name = "";
        [JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value ?? ""; }

        private string _theme = "default";
        [JsonPropertyName("theme")]
        public string Theme { get => _theme; set => _theme = value ?? "default"; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }

        private string _updatedAt = "";
        [JsonPropertyName("updated_at")]
        public string UpdatedAt { get => _updatedAt; set => _updatedAt = value ?? ""; }

        // Computed properties for display
        [JsonIgnore]
        public bool IsGroup { get => Type == "group"; set => Type = value ? "group" : "direct"; }

        /// <summary>
        /// The signed-in user's id, set when a sync is taken in, so that Title names the other
        /// party. Local only.
        /// </summary>
        [JsonIgnore]
        public string MyUserId { get; set; } = "";

        /// <summary>
        /// A value written to Title lands in Name. Writing a non-empty title makes the getter
        /// return it unchanged, and writing an empty one lets the member-based title take over
        /// again.
        /// </summary>
        [JsonIgnore]
        public string Title
        {
            get
            {
                // An explicit name wins; otherwise the first member other than the current user
                // with a loaded profile supplies the title; a missing member list gets the fixed label.
                if (!string.IsNullOrEmpty(Name)) return Name;
                // Generate title from members
                var otherMember = Members?.FirstOrDefault(m => m.Profile != null && m.Profile.Id != MyUserId)?.Profile;
                // Example: with no Name, members [A, B] both with profiles, and MyUserId set to
                // A's id, the title is B's DisplayName. While MyUserId is still empty, A comes
                // first and passes the check, so A's own name shows. A null DisplayName also gives
                // the fixed label.
                return otherMember?.DisplayName ?? "Conversație";
            }
            set => Name = value;
        }

        /// <summary>
        /// Participants has no JsonIgnore, so the serializer also reads and writes it. On read it
        /// seeds Members only while that list is empty, and a later members key replaces the seeded
        /// list, so non-empty member objects win whenever both keys are sent.
        /// </summary>
        [JsonIgnore]
        public List<string> Participants
        {
            // Returns a new list on every read, so adding to it does not change Members; null when
            // there is no member list.
            get => Members?.Select(m => m.UserId).ToList();
            set
            {
                // Each id becomes a member with only UserId set and no Profile, so Title cannot
                // name these members until profiles are attached.
                if (value != null && Members.Count == 0)
                    Members = value.Select(u => new ConversationMember { UserId = u }).ToList();
            }
        }
        public ConversationItem() { }

        /// <summary>
        /// Members is the one stored list behind both Participants and Title; replacing it changes
        /// what both return.
        /// </summary>
        [JsonPropertyName("members")]
        public List<ConversationMember> Members { get; set; } = new();
    }

    // --- Room Messages ---
    public class RoomMessageItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _roomId = "";
        [JsonPropertyName("room_id")]
        public string RoomId { get => _roomId; set => _roomId = value ?? ""; }

        /// <summary>
        /// A room message carries both a room id and a channel id, and each reads as empty when the
        /// reply omits it.
        /// </summary>
        private string _channelId = "";
        [JsonPropertyName("channel_id")]
        public string ChannelId { get => _channelId; set => _channelId = value ?? ""; }

        private string _senderId = "";
        [JsonPropertyName("sender_id")]
        public string SenderId { get => _senderId; set => _senderId = value ?? ""; }

        private string _content = "";
        [JsonPropertyName("content")]
        public string Content { get => _content; set => _content = value ?? ""; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }

        [JsonPropertyName("sender")]
        public UserProfile? Sender { get; set; }
    }

    // --- Rooms ---
    public class RoomItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _name = "";
        [JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value ?? ""; }

        private string _slug = "";
        [JsonPropertyName("slug")]
        public string Slug { get => _slug; set => _slug = value ?? ""; }

        private string _description = "";
        [JsonPropertyName("description")]
        public string Description { get => _description; set => _description = value ?? ""; }

        /// <summary>
        /// MemberCount has no fallback: a missing key leaves 0, and a JSON null fails
        /// deserialization because the property is a non-nullable int.
        /// </summary>
        [JsonPropertyName("member_count")]
        public int MemberCount { get; set; }

        private string _iconUrl = "";
        [JsonPropertyName("icon_url")]
        public string IconUrl { get => _iconUrl; set => _iconUrl = value ?? ""; }
    }

    // --- Friend Requests ---
    public class FriendRequestItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _senderId = "";
        [JsonPropertyName("sender_id")]
        public string SenderId { get => _senderId; set => _senderId = value ?? ""; }

        private string _receiverId = "";
        [JsonPropertyName("receiver_id")]
        public string ReceiverId { get => _receiverId; set => _receiverId = value ?? ""; }

        /// <summary>
        /// A request counts as pending unless the reply states another status.
        /// </summary>
        private string _status = "pending";
        [JsonPropertyName("status")]
        public string Status { get => _status; set => _status = value ?? "pending"; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }
    }

    // --- Blocks ---
    public class BlockEntry
    {
        /// <summary>
        /// A block record may arrive with snake_case or camelCase keys. Each spelling binds to its
        /// own property, and EffBlocker and EffBlocked pick between them.
        /// </summary>
        private string _blockerIdAlt = "";
        private string _blockedIdAlt = "";
        [JsonPropertyName("blocker_id")] public string BlockerIdAlt { get => _blockerIdAlt; set => _blockerIdAlt = value ?? ""; }
        [JsonPropertyName("blocked_id")] public string BlockedIdAlt { get => _blockedIdAlt; set => _blockedIdAlt = value ?? ""; }
        /// <summary>
        /// The camelCase pair uses plain initializers, so an explicit JSON null stores null here;
        /// the Eff properties treat null and empty alike.
        /// </summary>
        [JsonPropertyName("blockerId")] public string BlockerId { get; set; } = "";
        [JsonPropertyName("blockedId")] public string BlockedId { get; set; } = "";

        /// <summary>
        /// Example: {"blocker_id":"u1","blockerId":"u2"} gives u2, because the camelCase value wins
        /// whenever it is non-empty, while {"blocker_id":"u1"} alone gives u1. These read-only
        /// properties carry no attribute, so serializing a BlockEntry also writes them out under
        /// their own names.
        /// </summary>
        public string EffBlocker => !string.IsNullOrEmpty(BlockerId) ? BlockerId : BlockerIdAlt;
        public string EffBlocked => !string.IsNullOrEmpty(BlockedId) ? BlockedId : BlockedIdAlt;
    }

    // --- Full Sync Response ---
    public class SyncResponse
    {
        /// <summary>
        /// Each list starts empty, so a reply that omits a key still yields an empty collection.
        /// The keys mix snake_case and camelCase, and each must match the reply's spelling exactly
        /// as written here.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("profiles")]
        public List<UserProfile> Profiles { get; set; } = new();

        [JsonPropertyName("conversations")]
        public List<ConversationItem> Conversations { get; set; } = new();

        [JsonPropertyName("messages")]
        public List<MessageItem> Messages { get; set; } = new();

        [JsonPropertyName("roomMessages")]
        public List<RoomMessageItem> RoomMessages { get; set; } = new();

        [JsonPropertyName("friend_requests")]
        public List<FriendRequestItem> FriendRequests { get; set; } = new();

        [JsonPropertyName("rooms")]
        public List<RoomItem> Rooms { get; set; } = new();

        [JsonPropertyName("blocks")]
        public List<BlockEntry> Blocks { get; set; } = new();

        [JsonPropertyName("stories")]
        public List<StoryItem> Stories { get; set; } = new();

        [JsonPropertyName("wallPosts")]
        public List<WallPostItem> WallPosts { get; set; } = new();

        [JsonPropertyName("customEmoticons")]
        public List<CustomEmoticonItem> CustomEmoticons { get; set; } = new();
    }

    public class MessageReaction
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _messageId = "";
        [JsonPropertyName("message_id")]
        public string MessageId { get => _messageId; set => _messageId = value ?? ""; }

        private string _userId = "";
        [JsonPropertyName("user_id")]
        public string UserId { get => _userId; set => _userId = value ?? ""; }

        private string _emoji = "";
        [JsonPropertyName("emoji")]
        public string Emoji { get => _emoji; set => _emoji = value ?? ""; }
    }

    /// <summary>
    /// Stored verbatim by the server; voice notes carry their length here.
    /// </summary>
    public class MessageMetadata
    {
        /// <summary>
        /// DurationSec is nullable, so a message without a length keeps null instead of a
        /// zero-second duration.
        /// </summary>
        [JsonPropertyName("durationSec")]
        public double? DurationSec { get; set; }
    }

    /// <summary>
    /// What VoiceRecorderForm sent: the uploaded note and its length. Local only.
    /// </summary>
    public class VoiceMessageItem
    {
        public string Url { get; set; } = "";
        public double Seconds { get; set; }
    }

    // --- Stories ---
    public class StoryItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _userId = "";
        [JsonPropertyName("user_id")]
        public string UserId { get => _userId; set => _userId = value ?? ""; }

        /// <summary>
        /// Like messages, stories default to the text type.
        /// </summary>
        private string _type = "text";
        [JsonPropertyName("type")]
        public string Type { get => _type; set => _type = value ?? "text"; }

        private string _content = "";
        [JsonPropertyName("content")]
        public string Content { get => _content; set => _content = value ?? ""; }

        private string _background = "";
        [JsonPropertyName("background")]
        public string Background { get => _background; set => _background = value ?? ""; }

        private string _textColor = "";
        [JsonPropertyName("text_color")]
        public string TextColor { get => _textColor; set => _textColor = value ?? ""; }

        private string _style = "";
        [JsonPropertyName("style")]
        public string Style { get => _style; set => _style = value ?? ""; }

        private string _caption = "";
        [JsonPropertyName("caption")]
        public string Caption { get => _caption; set => _caption = value ?? ""; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }

        /// <summary>
        /// ExpiresAt may be empty, in which case TimeLeft counts 24 h from CreatedAt.
        /// </summary>
        private string _expiresAt = "";
        [JsonPropertyName("expires_at")]
        public string ExpiresAt { get => _expiresAt; set => _expiresAt = value ?? ""; }

        /// <summary>
        /// Viewers can become null through a JSON null, and SeenByMe then reads the story as
        /// unseen.
        /// </summary>
        [JsonPropertyName("viewers")]
        public List<string>? Viewers { get; set; } = new();

        /// <summary>
        /// Whether the signed-in user (BubuIds.Me, set by StoryBar before it reads this) has
        /// viewed the story.
        /// </summary>
        [JsonIgnore]
        public bool SeenByMe => Viewers?.Contains(BubuIds.Me) == true;

        /// <summary>
        /// Time until expiry as short display text ("5h", "12m"); a story without an expiry lasts
        /// 24 h from its creation.
        /// </summary>
        [JsonIgnore]
        public string TimeLeft
        {
            get
            {
                DateTime end;
                // RoundtripKind keeps the offset or Z marker of an ISO 8601 string, so a time
                // ending in Z parses as UTC. A time without a marker is unspecified, and
                // ToUniversalTime below treats it as local time.
                if (!DateTime.TryParse(ExpiresAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out end))
                {
                    // When neither timestamp parses, the full day is shown instead of failing.
                    if (!DateTime.TryParse(CreatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out end)) return "24h";
                    end = end.AddHours(24);
                }
                var left = end.ToUniversalTime() - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return "0m";
                // Hours are truncated and minutes are floored to at least 1. So 5 h 40 m left
                // gives 5h, 59 m 30 s gives 59m, and 20 s gives 1m. Anything at or past the end
                // gives 0m.
                return left.TotalHours >= 1 ? $"{(int)left.TotalHours}h" : $"{Math.Max(1, (int)left.TotalMinutes)}m";
            }
        }
    }

    // --- Wall ---
    public class WallPostItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _wallOwnerId = "";
        [JsonPropertyName("wall_owner_id")]
        public string WallOwnerId { get => _wallOwnerId; set => _wallOwnerId = value ?? ""; }

        private string _authorId = "";
        [JsonPropertyName("author_id")]
        public string AuthorId { get => _authorId; set => _authorId = value ?? ""; }

        private string _content = "";
        [JsonPropertyName("content")]
        public string Content { get => _content; set => _content = value ?? ""; }

        /// <summary>
        /// Unlike the other strings, ImageUrl keeps null, so a post without a picture is told apart
        /// from one with an empty address.
        /// </summary>
        [JsonPropertyName("image_url")]
        public string? ImageUrl { get; set; }

        private string _mood = "";
        [JsonPropertyName("mood")]
        public string Mood { get => _mood; set => _mood = value ?? ""; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }

        [JsonPropertyName("likes")]
        public List<string> Likes { get; set; } = new();

        [JsonPropertyName("comments")]
        public List<WallCommentItem> Comments { get; set; } = new();
    }

    public class WallCommentItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _authorId = "";
        [JsonPropertyName("author_id")]
        public string AuthorId { get => _authorId; set => _authorId = value ?? ""; }

        private string _content = "";
        [JsonPropertyName("content")]
        public string Content { get => _content; set => _content = value ?? ""; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }
    }

    // --- Custom emoticons ---
    public class CustomEmoticonItem
    {
        private string _id = "";
        [JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value ?? ""; }

        private string _userId = "";
        [JsonPropertyName("user_id")]
        public string UserId { get => _userId; set => _userId = value ?? ""; }

        private string _shortcut = "";
        [JsonPropertyName("shortcut")]
        public string Shortcut { get => _shortcut; set => _shortcut = value ?? ""; }

        private string _imageUrl = "";
        [JsonPropertyName("image_url")]
        public string ImageUrl { get => _imageUrl; set => _imageUrl = value ?? ""; }

        private string _createdAt = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get => _createdAt; set => _createdAt = value ?? ""; }
    }

    // --- Auth replies ---
    public class RegisterResponse
    {
        /// <summary>
        /// Success and NeedsActivation are false when absent, and the string fields stay null, so a
        /// failed reply may carry only Error.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("needs_activation")]
        public bool NeedsActivation { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("user")]
        public UserProfile? User { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    /// <summary>
    /// LoginResponse has the same shape as RegisterResponse but without the activation flag and the
    /// message.
    /// </summary>
    public class LoginResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("user")]
        public UserProfile? User { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
