using WeltaVio.Core.Enums;

namespace WeltaVio.Core.Models;

/// <summary>
/// Message (text message) entity extracted from chat.db.
/// </summary>
public class Message
{
    /// <summary>
    /// Message ID (WeltaVio internal format).
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// iOS ROWID from chat.db (preserved for synthesized thread root messages).
    /// </summary>
    public string? IosGuid { get; init; }

    /// <summary>
    /// Chat/conversation ID this message belongs to.
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// Sender contact ID (ContactId from Contact table).
    /// Null for messages sent by device owner.
    /// </summary>
    public string? SenderContactId { get; init; }

    /// <summary>
    /// Denormalized sender display name.
    /// For struck/synthesized messages preserved from StruckMessageRecord.
    /// For regular messages, NULL — use the Senders table instead.
    /// </summary>
    public string? SenderName { get; init; }

    /// <summary>
    /// Message text content.
    /// </summary>
    public string? Content { get; init; }

    /// <summary>
    /// When the message was sent.
    /// </summary>
    public DateTime MessageDate { get; init; }

    /// <summary>
    /// Whether the message was sent by the device owner.
    /// </summary>
    public bool IsSent { get; init; }

    /// <summary>
    /// Whether the message was sent via iMessage (true) or SMS (false).
    /// </summary>
    public bool IsIMessage { get; init; }

    /// <summary>
    /// Whether the message has been read.
    /// </summary>
    public bool IsRead { get; init; }

    /// <summary>
    /// When the message was read (null if unread).
    /// </summary>
    public DateTime? DateRead { get; init; }

    /// <summary>
    /// Whether this message has been deleted or removed from the live conversation.
    /// </summary>
    public bool IsDeleted { get; init; }

    /// <summary>
    /// When the message was removed. Null if still present.
    /// </summary>
    public DateTime? DeletedAt { get; init; }

    /// <summary>
    /// Rich message data encoded in NSArchiver binary format.
    /// Used for extracting edited messages, threaded replies, links, and stickers.
    /// </summary>
    public byte[]? AttributedBody { get; init; }

    /// <summary>
    /// Extracted plain text from AttributedBody.
    /// Used as fallback when Text is empty.
    /// </summary>
    public string? DecodedText { get; init; }

    /// <summary>
    /// Guid of the associated message (for replies, reactions, edits).
    /// Example: "p:0/GUID" for replies.
    /// </summary>
    public string? AssociatedMessageGuid { get; init; }

    /// <summary>
    /// Type of associated message (3000-3005 for reactions, 0 or 1 for replies).
    /// </summary>
    public int? AssociatedMessageType { get; init; }

    /// <summary>
    /// GUID of the message being replied to (extracted from AssociatedMessageGuid).
    /// </summary>
    public string? ReplyToGuid { get; init; }

    /// <summary>
    /// Originator of thread (for threaded replies).
    /// </summary>
    public string? ThreadOriginatorGuid { get; init; }

    /// <summary>
    /// Part of thread (for threaded replies).
    /// </summary>
    public string? ThreadOriginatorPart { get; init; }

    /// <summary>
    /// Whether this message is an audio/voice message.
    /// </summary>
    public bool IsAudioMessage { get; init; }

    /// <summary>
    /// Inferred message type based on content analysis.
    /// </summary>
    public MessageType MessageType { get; init; }

    /// <summary>
    /// Number of attachments (count > 0 means has attachments).
    /// </summary>
    public int AttachmentCount { get; init; }

    /// <summary>
    /// Preview text for messages with attachments.
    /// </summary>
    public string? AttachmentPreview { get; init; }

    /// <summary>
    /// Expressive send effect ID (bubble or screen effect).
    /// </summary>
    public string? ExpressiveSendStyleId { get; init; }

    /// <summary>
    /// Bundle ID for app messages (Apple Pay, Uber, etc.).
    /// </summary>
    public string? BalloonBundleId { get; init; }

    /// <summary>
    /// Legacy binary plist data from payload_data column.
    /// </summary>
    public byte[]? PayloadData { get; init; }

    /// <summary>
    /// When the message was edited (ISO 8601 format).
    /// </summary>
    public string? DateEdited { get; init; }

    /// <summary>
    /// Whether the message was edited.
    /// </summary>
    public bool IsEdited { get; init; }

    /// <summary>
    /// Whether the message was unsent.
    /// </summary>
    public bool IsUnsent { get; init; }

    /// <summary>
    /// Whether this message was sent by Siri on behalf of a contact (iOS 18+).
    /// </summary>
    public bool IsSentBySiri { get; init; }

    /// <summary>
    /// Group event type (0=none, 1=participant added, 2=participant removed, 3=group renamed, 4=group icon changed, 5=participant left, 6=group background changed).
    /// </summary>
    public int? GroupEventType { get; init; }

    /// <summary>
    /// Group event data (JSON serialized) - participant handles, new group name, etc.
    /// </summary>
    public string? GroupEventData { get; init; }

    /// <summary>
    /// Reaction summary - comma-separated list of reactions with counts (e.g., "❤️×2,👍×1").
    /// </summary>
    public string? ReactionSummary { get; init; }

    /// <summary>
    /// Reaction sender summary - comma-separated sender handles per reaction (e.g., "❤️:+15550100001,🔥:+15550100002").
    /// </summary>
    public string? ReactionSenderSummary { get; init; }

    /// <summary>
    /// Service type (iMessage or SMS).
    /// </summary>
    public string? ServiceType { get; init; }

    /// <summary>
    /// Denormalized replied-to message content.
    /// NULL if not a reply or parent message not found.
    /// </summary>
    public string? ReplyToContent { get; init; }

    /// <summary>
    /// Denormalized replied-to sender name.
    /// </summary>
    public string? ReplyToSenderName { get; init; }

    /// <summary>
    /// Denormalized replied-to sender contact ID.
    /// </summary>
    public string? ReplyToSenderContactId { get; init; }

    /// <summary>
    /// Denormalized replied-to message date.
    /// </summary>
    public DateTime? ReplyToMessageDate { get; init; }

    /// <summary>
    /// Edit history as JSON array: [{original, timestamp}].
    /// NULL if message was never edited.
    /// </summary>
    public string? EditHistory { get; init; }

    /// <summary>
    /// Extracted link preview title.
    /// Parsed from payload_data or attributedBody.
    /// NULL if message doesn't contain a link preview.
    /// </summary>
    public string? LinkPreviewTitle { get; init; }

    /// <summary>
    /// Extracted link preview description.
    /// </summary>
    public string? LinkPreviewDescription { get; init; }

    /// <summary>
    /// Extracted link preview site name.
    /// </summary>
    public string? LinkPreviewSiteName { get; init; }

    /// <summary>
    /// Extracted link preview image URL.
    /// </summary>
    public string? LinkPreviewImageUrl { get; init; }

    /// <summary>
    /// Whether this is a future scheduled message.
    /// iOS 18+ feature — messages with date > now.
    /// </summary>
    public bool IsScheduled { get; init; }

    /// <summary>
    /// Scheduled send time for rehydration at restore.
    /// </summary>
    public DateTime? ScheduledSendTime { get; init; }

    /// <summary>
    /// Poll option text JSON.
    /// NULL for non-poll messages.
    /// </summary>
    public string? PollData { get; init; }

    /// <summary>
    /// Structured per-reactor data for unlimited display.
    /// Parsed from reactionSenderSummary, NULL if no reactions.
    /// </summary>
    public IReadOnlyList<ReactionDetail>? ReactionDetails { get; init; }

    /// <summary>
    /// Pre-computed reaction pill images.
    /// Built in-memory during extraction, not stored in DB.
    /// Key = reaction emoji, Value = PNG bytes.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]>? ReactionPills { get; set; }

    /// <summary>
    /// When this message was stored in WeltaVio database.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// When this message was last updated in WeltaVio database.
    /// </summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
