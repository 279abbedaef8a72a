/*
 * Holds the JSON-mapped types for user profiles and conversation members, plus a static holder for
 * one id string. Most string properties of UserProfile and ConversationMember sit on nullable
 * backing fields and coalesce on both get and set, so a missing or null JSON value reads back as a
 * default. UserProfile derives Age and its display text from those properties. ConversationMember
 * can carry the member's UserProfile and decides, message by message, whether it counts as read.
 */
using System.Text.Json.Serialization;

namespace GalriTro;

public class UserProfile
{
    /// <summary>
    /// Backing fields stay null until set; the getters below supply the default for a property
    /// absent from the JSON, and the setters supply it for an explicit null.
    /// </summary>
    private string? _id;
    private string? _uniqueId;
    private string? _displayName;
    private string? _email;
    private string? _presenceStatus;
    private string? _statusMessage;
    private string? _avatarUrl;
    private string? _role;
    private string? _bio;
    private string? _aboutMe;
    private string? _city;
    private string? _country;
    private string? _hometown;
    private string? _birthDate;
    private string? _gender;
    private string? _zipCode;
    private string? _relationshipStatus;
    private string? _lookingFor;
    private string? _occupation;
    private string? _school;
    private string? _pets;
    private string? _mood;
    private string? _moodEmoji;

    [JsonPropertyName("id")] public string Id { get => _id ?? ""; set => _id = value ?? ""; }
    [JsonPropertyName("unique_id")] public string UniqueId { get => _uniqueId ?? ""; set => _uniqueId = value ?? ""; }
    [JsonPropertyName("display_name")] public string DisplayName { get => _displayName ?? ""; set => _displayName = value ?? ""; }
    [JsonPropertyName("email")] public string Email { get => _email ?? ""; set => _email = value ?? ""; }
    /// <summary>
    /// Defaults other than empty are "online" for presence, "user" for role, and "undisclosed" for
    /// gender and relationship status.
    /// </summary>
    [JsonPropertyName("presence_status")] public string PresenceStatus { get => _presenceStatus ?? "online"; set => _presenceStatus = value ?? "online"; }
    [JsonPropertyName("status_message")] public string StatusMessage { get => _statusMessage ?? ""; set => _statusMessage = value ?? ""; }
    [JsonPropertyName("avatar_url")] public string AvatarUrl { get => _avatarUrl ?? ""; set => _avatarUrl = value ?? ""; }
    [JsonPropertyName("role")] public string Role { get => _role ?? "user"; set => _role = value ?? "user"; }

    [JsonPropertyName("bio")] public string Bio { get => _bio ?? ""; set => _bio = value ?? ""; }
    [JsonPropertyName("about_me")] public string AboutMe { get => _aboutMe ?? ""; set => _aboutMe = value ?? ""; }
    [JsonPropertyName("city")] public string City { get => _city ?? ""; set => _city = value ?? ""; }
    [JsonPropertyName("country")] public string Country { get => _country ?? ""; set => _country = value ?? ""; }
    [JsonPropertyName("hometown")] public string Hometown { get => _hometown ?? ""; set => _hometown = value ?? ""; }
    [JsonPropertyName("birth_date")] public string BirthDate { get => _birthDate ?? ""; set => _birthDate = value ?? ""; }
    [JsonPropertyName("gender")] public string Gender { get => _gender ?? "undisclosed"; set => _gender = value ?? "undisclosed"; }
    [JsonPropertyName("zipcode")] public string ZipCode { get => _zipCode ?? ""; set => _zipCode = value ?? ""; }
    [JsonPropertyName("relationship_status")] public string RelationshipStatus { get => _relationshipStatus ?? "undisclosed"; set => _relationshipStatus = value ?? "undisclosed"; }
    [JsonPropertyName("looking_for")] public string LookingFor { get => _lookingFor ?? ""; set => _lookingFor = value ?? ""; }
    [JsonPropertyName("occupation")] public string Occupation { get => _occupation ?? ""; set => _occupation = value ?? ""; }
    [JsonPropertyName("school")] public string School { get => _school ?? ""; set => _school = value ?? ""; }
    [JsonPropertyName("pets")] public string Pets { get => _pets ?? ""; set => _pets = value ?? ""; }
    [JsonPropertyName("mood")] public string Mood { get => _mood ?? ""; set => _mood = value ?? ""; }
    [JsonPropertyName("mood_emoji")] public string MoodEmoji { get => _moodEmoji ?? ""; set => _moodEmoji = value ?? ""; }

    /// <summary>
    /// Nested objects stay null when the JSON has no such key, so callers must check before reading
    /// their fields.
    /// </summary>
    [JsonPropertyName("interests")] public ProfileInterests? Interests { get; set; }
    [JsonPropertyName("favourites")] public ProfileFavourites? Favourites { get; set; }

    /// <summary>
    /// Ignored by the serializer, so it is computed on each read and never sent.
    /// </summary>
    [JsonIgnore]
    public int Age
    {
        get
        {
            // Parsed with the current culture; an empty or unparsable BirthDate gives 0.
            if (!DateTime.TryParse(BirthDate, out var birth)) return 0;

            var today = DateTime.Today;
            var age = today.Year - birth.Year;
            // Subtracts one when this year's birthday hasn't come yet: for someone born in June,
            // the year difference taken on a March day is one too high.
            if (birth.Date > today.AddYears(-age)) age--;

            // 0 stands for unknown, and it covers a missing date, a future date and any age of 120
            // or more.
            return age is <= 0 or >= 120 ? 0 : age;
        }
    }

    /// <summary>
    /// Falls back from the display name to the unique id to a fixed label, skipping blank and
    /// whitespace-only values.
    /// </summary>
    public override string ToString() =>
        !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName :
        !string.IsNullOrWhiteSpace(UniqueId) ? UniqueId :
        "Utilizator";
}

public class ProfileInterests
{
    /// <summary>
    /// Unlike UserProfile, these properties start empty but have no null coalescing, so a JSON null
    /// is stored as null.
    /// </summary>
    [JsonPropertyName("music")] public string Music { get; set; } = "";
    [JsonPropertyName("movies")] public string Movies { get; set; } = "";
    [JsonPropertyName("books")] public string Books { get; set; } = "";
    [JsonPropertyName("games")] public string Games { get; set; } = "";
    [JsonPropertyName("hobbies")] public string Hobbies { get; set; } = "";
    [JsonPropertyName("sports")] public string Sports { get; set; } = "";
}

public class ProfileFavourites
{
    [JsonPropertyName("song")] public string Song { get; set; } = "";
    [JsonPropertyName("movie")] public string Movie { get; set; } = "";
    [JsonPropertyName("book")] public string Book { get; set; } = "";
    [JsonPropertyName("drink")] public string Drink { get; set; } = "";
    [JsonPropertyName("smoke")] public string Smoke { get; set; } = "";
    [JsonPropertyName("pet")] public string Pet { get; set; } = "";
}

internal static class BubuIds
{
    /// <summary>
    /// A process-wide mutable value shared by every caller, which reads as empty until something
    /// assigns it.
    /// </summary>
    public static string Me { get; set; } = "";
}

public class ConversationMember
{
    private string? _id;
    private string? _conversationId;
    private string? _userId;
    private string? _role;

    [JsonPropertyName("id")] public string Id { get => _id ?? ""; set => _id = value ?? ""; }

    /// <summary>
    /// Stays null for a member who has never read. HasRead compares with DateTime's &gt;=, which
    /// uses ticks alone and ignores Kind, so both times must be in the same zone.
    /// </summary>
    [JsonPropertyName("last_read_at")] public DateTime? LastReadAt { get; set; }

    /// <summary>
    /// A message without a time counts as read, and so does any message for a member with no
    /// LastReadAt (else every new conversation would show all unread); otherwise the read time
    /// must be at or after it.
    /// </summary>
    public bool HasRead(DateTime? messageAt) =>
        !messageAt.HasValue || !LastReadAt.HasValue || LastReadAt.Value >= messageAt.Value;
    [JsonPropertyName("conversation_id")] public string ConversationId { get => _conversationId ?? ""; set => _conversationId = value ?? ""; }
    [JsonPropertyName("user_id")] public string UserId { get => _userId ?? ""; set => _userId = value ?? ""; }
    /// <summary>
    /// Role defaults to "member" when it is absent or null.
    /// </summary>
    [JsonPropertyName("role")] public string Role { get => _role ?? "member"; set => _role = value ?? "member"; }

    /// <summary>
    /// Null when the JSON carries no nested profile.
    /// </summary>
    [JsonPropertyName("profile")]
    public UserProfile? Profile { get; set; }
}
