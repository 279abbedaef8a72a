namespace GalriTro;

/// <summary>
/// One bubble of a conversation as ChatBubbleCanvas lays it out and draws it. The Cached* members
/// are filled by the canvas layout (content coordinates).
/// </summary>
public class ChatMessageItem
{
    /// <summary>Server message id; empty for bubbles made locally.</summary>
    public string Id { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime Time { get; set; }
    public bool IsSelf { get; set; }
    public bool IsAi { get; set; }
    /// <summary>Centred pill, also used for system notes.</summary>
    public bool IsDateHeader { get; set; }
    public bool IsBuzz { get; set; }
    public bool IsAutoReply { get; set; }

    public bool IsFile { get; set; }
    public string FileName { get; set; } = "";
    /// <summary>Display text such as "1.5 MB".</summary>
    public string FileSize { get; set; } = "";

    public bool IsImage { get; set; }
    public string? ImageUrl { get; set; }

    public bool IsVoice { get; set; }
    public string VoiceUrl { get; set; } = "";
    public double VoiceSeconds { get; set; }

    public bool IsAudible { get; set; }
    public string AudibleId { get; set; } = "";
    public string AudibleTitle { get; set; } = "";
    public string AudibleQuote { get; set; } = "";
    /// <summary>One Icons glyph.</summary>
    public string AudibleIcon { get; set; } = "";

    public string? AvatarUrl { get; set; }
    public List<MessageReaction> Reactions { get; set; } = new();

    public Rectangle CachedBounds { get; set; }
    public Rectangle CachedBubbleRect { get; set; }
    public int CachedHeight { get; set; }
    public SizeF CachedTextSize { get; set; }
    /// <summary>One entry per reaction pill: where it is, which emoji, how many, and whether I reacted.</summary>
    public List<(RectangleF Rect, string Emoji, int Count, bool Mine)> CachedReactionHit { get; } = new();
}
