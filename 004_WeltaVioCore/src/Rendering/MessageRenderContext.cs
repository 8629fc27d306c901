/*
 * Holds everything a renderer needs to draw one message as an immutable, init-only record:
 * identity and content, bubble placement, reply, reaction, attachment and link data, styling
 * overrides, search highlights and redaction sets. The only members that must be set are
 * MessageId, IsSent, IsIMessage, MessageType and SequencePosition. Every other member falls back
 * to a default, so omitted lists are empty rather than null and several display switches start on.
 */
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// As a record it compares by value, but list and dictionary members compare by reference, so two
/// contexts holding separate lists with equal items are unequal. A `with` copy shares those same
/// collection instances.
/// </summary>
public sealed record MessageRenderContext
{
    /// <summary>
    /// The `required` modifier makes an object initializer that leaves this member unset fail to
    /// compile.
    /// </summary>
    public required string MessageId { get; init; }
    public required bool IsSent { get; init; }
    public required bool IsIMessage { get; init; }

    public required MessageType MessageType { get; init; }

    public string? Content { get; init; }
    public string? SenderName { get; init; }
    public string? OwnerName { get; init; }
    public DateTime MessageDate { get; init; }

    public required BubbleSequencePosition SequencePosition { get; init; }
    public bool ShowAvatar { get; init; }
    public bool ShowAvatarSpacer { get; init; }

    public bool IsLastSentMessage { get; init; }
    public string? DeliveryReceiptText { get; init; }

    /// <summary>
    /// Defaults to "?" when the initializer omits it, but callers may still set it to null
    /// explicitly.
    /// </summary>
    public string? AvatarInitials { get; init; } = "?";
    public byte[]? AvatarPhotoData { get; init; }

    public bool ShowDateHeader { get; init; }
    public string? DateHeaderText { get; init; }

    public bool IsReply { get; init; }
    /// <summary>
    /// Defaults to true, so reply detail stays on unless a caller turns it off.
    /// </summary>
    public bool ShowReplyDetail { get; init; } = true;
    public string? ReplyToContent { get; init; }
    public byte[]? ReplyToThumbnail { get; init; }
    public string? ReplyToSenderName { get; init; }
    public string? ReplyToFormattedDateTime { get; init; }

    /// <summary>
    /// Each collection defaults to an empty array, so a consumer can enumerate it without a null
    /// check when the caller supplies nothing.
    /// </summary>
    public IReadOnlyList<ReactionContext> Reactions { get; init; } = Array.Empty<ReactionContext>();
    public IReadOnlyList<ReactionDetail> ReactionDetails { get; init; } = Array.Empty<ReactionDetail>();
    public ReactionRenderMode ReactionRenderMode { get; init; }
    /// <summary>
    /// The default dictionary matches keys with OrdinalIgnoreCase, so "ABC" finds an entry stored
    /// as "abc". A caller-supplied dictionary replaces it, and that dictionary's own comparer
    /// applies instead.
    /// </summary>
    public IReadOnlyDictionary<string, ReactionStickerRenderData> StickerRenderDataByReactionGuid { get; init; }
        = new Dictionary<string, ReactionStickerRenderData>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<MediaAttachmentContext> AttachmentMedia { get; init; } = Array.Empty<MediaAttachmentContext>();
    public bool IsLoadingImages { get; init; }
    public int AttachmentCount { get; init; }

    public IReadOnlyList<ContactCardContext> ContactCards { get; init; } = Array.Empty<ContactCardContext>();
    public IReadOnlyList<LinkPreviewContext> LinkPreviews { get; init; } = Array.Empty<LinkPreviewContext>();

    public bool ContentIsUrlOnly { get; init; }
    public IReadOnlyList<string> DetectedUrls { get; init; } = Array.Empty<string>();

    public bool IsEdited { get; init; }
    public bool IsUnsent { get; init; }
    public bool IsSiriMessage { get; init; }
    public bool IsAudioMessage { get; init; }
    public bool IsSystemEvent { get; init; }
    public string? ExpressiveSendStyleId { get; init; }
    public string? GroupEventData { get; init; }
    public int? GroupEventType { get; init; }
    public string? ServiceTypeBadge { get; init; }
    public string? UnsentDisplayText { get; init; }
    public string? EditHistory { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string FormattedDateTime { get; init; } = string.Empty;

    public bool IsScheduled { get; init; }
    public DateTime? ScheduledSendTime { get; init; }

    public TimeZoneInfo? RenderTimeZone { get; init; }

    public string? BubbleColorOverride { get; init; }
    public string? ReceivedBubbleColorOverride { get; init; }
    public string? ReceivedBubbleTextColorOverride { get; init; }
    public string? SentBubbleTextColorOverride { get; init; }
    public string? PlainBodyTextColorOverride { get; init; }
    public Border? BubbleBorder { get; init; }
    public string? AvatarBackgroundColorOverride { get; init; }
    public string? AvatarTextColorOverride { get; init; }
    public int? MessageIndex { get; init; }
    /// <summary>
    /// ShowDateTime, ShowReactions and ShowSenderName all default to true, so each must be switched
    /// off explicitly.
    /// </summary>
    public bool ShowDateTime { get; init; } = true;
    public bool ShowReactions { get; init; } = true;
    public bool TimestampInBubble { get; init; }
    public bool IsGroupChat { get; init; }
    public bool ShowSenderName { get; init; } = true;
    public bool ShowLinkPreviewUrl { get; init; }
    public BubbleStyle BubbleStyle { get; init; }
    /// <summary>
    /// Defaults to 1f when not set.
    /// </summary>
    public float FontSizeScale { get; init; } = 1f;
    public MessageSpacing MessageSpacing { get; init; } = MessageSpacing.Normal;
    public DateHeaderStyle DateHeaderStyle { get; init; }
    public ReactionDetailLevel ReactionDetailLevel { get; init; } = ReactionDetailLevel.Compact;

    public string? ReactionPillBackgroundColor { get; init; }
    public string? ReactionPillForegroundColor { get; init; }
    public string? ReactionPillBorderColor { get; init; }

    /// <summary>
    /// Unlike the other collections, this one is nullable and stays null when not supplied.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]>? ReactionEmojiPngsByGlyph { get; init; }

    /// <summary>
    /// Each entry pairs a start with a length, and the list is empty by default.
    /// </summary>
    public IReadOnlyList<(int Start, int Length)> MatchSpans { get; init; } = Array.Empty<(int, int)>();

    public bool IsCurrentSearchMatch { get; init; }

    public string? SearchTerm { get; init; }

    public string? IosGuid { get; init; }

    public string? LayoutFingerprint { get; init; }

    public string? RecoveredAscii { get; init; }

    public string? DiagnosticNote { get; init; }

    public string? PlaceholderSenderName { get; init; }

    public string? BalloonBundleId { get; init; }

    public string? PollData { get; init; }

    public WeltaVio.Core.Polls.PollEvent? PollEvent { get; init; }

    public byte[]? BalloonImageBytes { get; init; }
    public int BalloonImageWidth { get; init; }
    public int BalloonImageHeight { get; init; }

    /// <summary>
    /// Both redaction sets are nullable and remain null unless a caller assigns them.
    /// </summary>
    public EffectiveRedactionSet? EffectiveRedactions { get; init; }

    public EffectiveRedactionSet? OffStateHighlightRedactions { get; init; }
}
