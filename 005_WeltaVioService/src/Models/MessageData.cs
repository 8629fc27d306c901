namespace WeltaVio.Service.Models;

/// <summary>
/// Data transfer object for message data.
/// </summary>
public class MessageData
{
    /// <summary>Message ID (text) — iOS GUID</summary>
    public required string MessageId { get; init; }

    /// <summary>Chat ID (text) — iOS GUID</summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// Sender contact ID from Contact table.
    /// NULL if sender not found in Contact table.
    /// </summary>
    public string? SenderContactId { get; init; }

    /// <summary>
    /// Sender display name from Contact table.
    /// NULL if sender not found in Contact table.
    /// </summary>
    public string? SenderName { get; init; }

    /// <summary>
    /// Sender thumbnail photo from Contact table.
    /// NULL if sender not found or has no photo.
    /// </summary>
    public byte[]? SenderPhotoData { get; init; }

    /// <summary>
    /// The iOS handle identifier (phone/email) that sent this message.
    /// Stored for audit trail and cross-reference even when SenderContactId is NULL
    /// due to AddressBook deletion or identifier mismatch.
    /// NULL for sent messages (is_from_me = 1) where there is no external sender.
    /// </summary>
    public string? SenderIdentifier { get; init; }

    /// <summary>Message content text</summary>
    public string? Content { get; init; }

    /// <summary>Message timestamp (converted from CoreTime)</summary>
    public DateTime MessageDate { get; init; }

    /// <summary>Whether message was sent by user</summary>
    public bool IsSent { get; init; }

    /// <summary>Whether message is iMessage</summary>
    public bool IsIMessage { get; init; }

    /// <summary>Whether message was read</summary>
    public bool IsRead { get; init; }

    /// <summary>Whether message was deleted</summary>
    public bool IsDeleted { get; init; }

    /// <summary>Deletion timestamp</summary>
    public DateTime? DeletedAt { get; init; }

    /// <summary>Creation timestamp</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>Last update timestamp</summary>
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// Rich message data stored in Core Data format (BLOB).
    /// Contains formatting, mentions, inline styles, and other rich text information.
    /// </summary>
    public byte[]? AttributedBody { get; init; }

    /// <summary>
    /// Plain text extracted from AttributedBody.
    /// Used for search functionality and previews.
    /// </summary>
    public string? DecodedText { get; init; }

    /// <summary>
    /// GUID of the message being reacted to.
    /// Required for reactions (associated_message_type is not NULL).
    /// </summary>
    public string? AssociatedMessageGuid { get; init; }

    /// <summary>
    /// Type of reaction.
    /// WeltaVio Core: 0 = none, values: 2000-2005 (Loved, Liked, Disliked, Laughed at, Emphasized, Questioned)
    /// Extended: 1000-1004 = Sticker thumbnails
    /// Blocked from extension: 3000-3999 (custom emojis - undocumented conflict)
    /// </summary>
    public int? AssociatedMessageType { get; init; }

    /// <summary>
    /// GUID of the thread originator — the root message that started this thread.
    /// For loose replies (no reply_to_guid), this is the most recent prior message
    /// sent to the same chat within a 1-hour window, providing implicit grouping
    /// for messages that don't have an explicit reply_to_guid.
    /// NULL for the thread root message itself and for non-reply messages
    /// that are too isolated to have a meaningful thread context.
    /// </summary>
    public string? ReplyToGuid { get; init; }

    /// <summary>
    /// Number of file attachments associated with this message.
    /// 0 = no attachments, N = number of attachment records.
    /// </summary>
    public int AttachmentCount { get; init; }

    /// <summary>
    /// Message type categorization.
    /// Foreign key to MessageTypes table. IDs 1–9 are WeltaVio Core types,
    /// 10–14 are Extended Universe types, 100+ are User-Defined types.
    /// 0 = unknown/unidentified.
    /// </summary>
    public int MessageType { get; init; }

    /// <summary>
    /// Original iOS message GUID from Z_RECORDID.
    /// WeltaVio uses Guid.NewGuid() for MessageId, losing the original iOS GUID
    /// needed to correlate with attachments, reactions, and other related tables.
    /// </summary>
    public string? IosGuid { get; init; }

    /// <summary>
    /// Thread originator message GUID from thread_originator_guid.
    /// Identifies the root message of threaded replies and conversations.
    /// </summary>
    public string? ThreadOriginatorGuid { get; init; }

    /// <summary>
    /// Thread originator part from thread_originator_part.
    /// Part of the originator's threaded reply composition.
    /// </summary>
    public string? ThreadOriginatorPart { get; init; }

    /// <summary>
    /// Whether the message is an audio message (voice note).
    /// From Z_PK_audio_message_attachment BIT field.
    /// </summary>
    public bool IsAudioMessage { get; init; }

    /// <summary>
    /// MIME type and other information from attachment_preview.
    /// Short string describing the first attachment type.
    /// </summary>
    public string? AttachmentPreview { get; init; }

    /// <summary>
    /// How the message was sent: "sms", "imessage", or "rcs".
    /// </summary>
    public string? ServiceType { get; init; }

    /// <summary>
    /// Message delivery style identifier.
    /// Distinguishes regular slam, loud slam, gentle slam, invisible ink, confetti, etc.
    /// </summary>
    public string? ExpressiveSendStyleId { get; init; }

    /// <summary>
    /// Whether this message has been edited (is_edited).
    /// WeltaVio Core: primary indicator for edited messages in UI.
    /// </summary>
    public bool IsEdited { get; init; }

    /// <summary>
    /// Whether this message has been unsent (is_unsent).
    /// WeltaVio Core: primary indicator for unsent messages in UI.
    /// </summary>
    public bool IsUnsent { get; init; }

    /// <summary>
    /// Timestamp when the message was edited (date_edited).
    /// Extended Universe: for future "view edit history" feature.
    /// </summary>
    public string? DateEdited { get; init; }

    /// <summary>
    /// Whether this message was sent by Siri (is_sent_by_siri).
    /// Extended Universe: props metadata.
    /// </summary>
    public bool IsSentBySiri { get; init; }

    /// <summary>
    /// Type of group event (group_event_type).
    /// Extended Universe: shown as thread separators in UI (name changes, member changes).
    /// </summary>
    public int? GroupEventType { get; init; }

    /// <summary>
    /// Details of the group event (group_event_data).
    /// Extended Universe: JSON blob with event details.
    /// </summary>
    public string? GroupEventData { get; init; }

    /// <summary>
    /// JSON object containing Unicode emoji reaction counts from associated_message_emoji
    /// (e.g., &quot;{"❤️": 3, "😂": 1}&quot;). NULL if the message is not a bulk emoji reaction.
    /// WeltaVio Core: extracted during surgery for bulk emoji reaction support.
    /// </summary>
    public string? ReactionSummary { get; init; }

    /// <summary>
    /// JSON object containing reaction senders grouped by emoji
    /// (e.g., &quot;{"❤️": ["John Doe", "Jane Smith"]}&quot;). NULL for non-bulk-emoji messages.
    /// WeltaVio Core: correlates emoji reactions with individual senders by timestamp.
    /// </summary>
    public string? ReactionSenderSummary { get; init; }

    /// <summary>
    /// For reply messages, contains the content of the original message being replied to.
    /// Denormalized from the replied-to message by ReplyThreadExtractorStages.
    /// NULL for non-reply messages.
    /// </summary>
    public string? ReplyToContent { get; init; }

    /// <summary>
    /// For reply messages, contains the sender name of the original message being replied to.
    /// Denormalized from the replied-to message by ReplyThreadExtractorStages.
    /// NULL for non-reply messages.
    /// </summary>
    public string? ReplyToSenderName { get; init; }

    /// <summary>
    /// For reply messages, contains the date of the original message being replied to (ISO 8601).
    /// Denormalized from the replied-to message by ReplyThreadExtractorStages.
    /// NULL for non-reply messages.
    /// </summary>
    public string? ReplyToMessageDate { get; init; }

    /// <summary>
    /// JSON array of edit history parts (e.g., &quot;[{"txt": "...", "t": "2026-01-15T20:04:18Z"}]&quot;).
    /// Each entry includes the edited text and the date of original recording.
    /// NULL if the message has not been edited.
    /// WeltaVio Core: extracted from message_edit_history BLOB during chat.db decode.
    /// </summary>
    public string? EditHistory { get; init; }

    /// <summary>
    /// Bundle ID of the app that sent this message (e.g., &quot;com.apple.Sticker&quot;,
    /// &quot;com.apple.Gamepad&quot;, &quot;com.apple.searchd.life&quot;).
    /// NULL for regular SMS/iMessage text messages.
    /// Used to identify stickers, interactive app messages, and similar non-text message types.
    /// </summary>
    public string? BalloonBundleId { get; init; }

    /// <summary>
    /// Decompressed balloon payload data for this message.
    /// Contains the structured data for interactive messages: STEmojiGlyphs (emoji stickers),
    /// stickerConfiguration (animation parameters), etc.
    /// NULL if no payload is available (obsolete rows whose share/data/ files were cleaned up).
    /// Used to extract emoji glyphs, sticker configurations, and other balloon-specific metadata.
    /// </summary>
    public byte[]? PayloadData { get; init; }

    /// <summary>
    /// Link preview title from the Universal Link QuickLook payload.
    /// Extracted from NSKeyedArchived payload_data for messages with
    /// balloon_bundle_id = 'com.apple.messages.URLBalloonProvider'.
    /// NULL for non-link messages or when the payload could not be decoded.
    /// </summary>
    public string? LinkPreviewTitle { get; init; }

    /// <summary>
    /// Link preview description from the Universal Link QuickLook payload.
    /// NULL for non-link messages or when the payload could not be decoded.
    /// </summary>
    public string? LinkPreviewDescription { get; init; }

    /// <summary>
    /// Link preview site/brand name from the Universal Link QuickLook payload.
    /// NULL for non-link messages or when the payload could not be decoded.
    /// </summary>
    public string? LinkPreviewSiteName { get; init; }

    /// <summary>
    /// Link preview image URL from the Universal Link QuickLook payload.
    /// NULL for non-link messages or when the payload could not be decoded.
    /// </summary>
    public string? LinkPreviewImageUrl { get; init; }

    /// <summary>
    /// Whether this message is scheduled for future delivery (is_scheduled).
    /// True only for user-initiated scheduled messages; per-schema domain rule.
    /// </summary>
    public bool IsScheduled { get; init; }

    /// <summary>
    /// Scheduled delivery time (scheduled_send_time). NULL for non-scheduled messages.
    /// </summary>
    public DateTime? ScheduledSendTime { get; init; }

    /// <summary>
    /// Resolution class for the integrity layer:
    /// "RECOVERED", "RECOVERED_VIA_STYLE_VARIANT", "QUARANTINED", "AWAITING_ANALYSIS".
    /// RECOVERED_VIA_STYLE_VARIANT means primary layout was unknown but decoded via
    /// a known style variant — downgrade to display warning state.
    /// </summary>
    public string? IntegrityResolution { get; init; }

    /// <summary>
    /// Layout fingerprint for duplicate detection. Stored so a newly seen layout can be
    /// cross-referenced against DecodeSuccessRegistry after firmware changes.
    /// </summary>
    public string? IntegrityLayoutFingerprint { get; init; }

    /// <summary>
    /// Human-readable explanation for resolution state, displayed in UI warning/error badges.
    /// NULL for RECOVERED and AWAITING_ANALYSIS states.
    /// </summary>
    public string? IntegrityDiagnosticNote { get; init; }

    /// <summary>
    /// JSON containing poll options and vote counts, sourced from the NSArchiver poll balloon
    /// (bundle_id = com.apple.messages.MSMessageExtensionBalloonPlugin:...). NULL for
    /// non-poll messages. Extended Universe: WeltaVio-unique rendering feature.
    /// Format: { "version": 1, "question": "...", "expires": "ISO-8601", "source": "live_store"|"not_recovered",
    ///  "options": [{ "id": "...", "text": "...", "authorHandle": "...", "creationTime": "ISO-8601",
    ///    "parentOptionId": null|"...", "voteCount": 0 }] }
    /// </summary>
    public string? PollData { get; init; }
}
