using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Models.Dtos;

/// <summary>
/// Message data transfer object for the Export UI.
/// Contains message content extracted from chat.db (and archive.json where needed).
/// </summary>
public class MessageDto {
    /// <summary>
    /// The original message ID from chat.db.
    /// </summary>
    public required string MessageId {
        // Stored as a string even though it is the chat.db ID, so callers compare it as text.
        get;
        init;
    }

    /// <summary>
    /// The message text content.
    /// </summary>
    public string? Content {
        get;
        init;
    }

    /// <summary>
    /// The date when the message was received/sent.
    /// </summary>
    public DateTime MessageDate {
        get;
        init;
    }

    /// <summary>
    /// True if the message was sent from this device, false if received.
    /// </summary>
    public bool IsSent {
        get;
        init;
    }

    /// <summary>
    /// True for iMessage, false for SMS/MMS.
    /// </summary>
    public bool? IsIMessage {
        // Nullable, so null means the value was not filled in, which differs from false (SMS/MMS).
        get;
        init;
    }

    /// <summary>
    /// The ContactId of the sender for received messages.
    /// </summary>
    public string? SenderContactId {
        get;
        init;
    }

    /// <summary>
    /// The name of the sender for received messages (for group chat attribution).
    /// </summary>
    public string? SenderName {
        get;
        init;
    }

    /// <summary>
    /// The compressed photo data for the sender's contact (for group chat message attribution).
    /// </summary>
    public byte[]? SenderPhotoData {
        get;
        init;
    }

    /// <summary>
    /// Raw attributedBody blob from chat.db. May contain inline formatting ranges
    /// (bold, italic, strikethrough, underline).
    /// </summary>
    public byte[]? AttributedBody {
        get;
        init;
    }

    /// <summary>
    /// Decoded text content extracted from the attributedBody plist/archive.
    /// </summary>
    public string? DecodedText {
        get;
        init;
    }

    /// <summary>
    /// The GUID of the message this message is associated with (tapback, etc.).
    /// </summary>
    public string? AssociatedMessageGuid {
        get;
        init;
    }

    /// <summary>
    /// The type of tapback if this is a tapback message (2000-2005=add, 3000-3005=remove).
    /// </summary>
    public int? AssociatedMessageType {
        // Add and remove tapbacks use separate ranges, so 2001 and 3001 are the same reaction type
        // added and removed.
        get;
        init;
    }

    /// <summary>
    /// The message this is a reply to (thread_originator_guid).
    /// </summary>
    public string? ReplyToGuid {
        get;
        init;
    }

    /// <summary>
    /// Number of attachments on this message.
    /// </summary>
    public int? AttachmentCount {
        // Null means not populated and is distinct from zero attachments.
        get;
        init;
    }

    /// <summary>
    /// The type of message content:
    /// 0=text, 1=attachment only, 2=sticker/impact, 3=effects, 4=apps,
    /// 6=system/group event, 7=poll/data, -1=empty (no content).
    /// </summary>
    public int? MessageType {
        // Value 5 is not listed above, so code switching on this should handle unknown values as
        // well as null.
        get;
        init;
    }

    /// <summary>
    /// The iMessage service type: "iMessage", "SMS", or "RCS".
    /// </summary>
    public string? ServiceType {
        get;
        init;
    }

    /// <summary>
    /// True if the message contains an audio message.
    /// </summary>
    public bool? IsAudioMessage {
        get;
        init;
    }

    /// <summary>
    /// Filenames of attachments on this message (for display in preview placeholders).
    /// </summary>
    public string? AttachmentPreview {
        get;
        init;
    }

    /// <summary>
    /// Semicolon-separated reaction names from the associated reaction messages.
    /// </summary>
    public string? ReactionSummary {
        get;
        init;
    }

    /// <summary>
    /// Comma-separated display names of individual reaction senders.
    /// </summary>
    public string? ReactionSenderSummary {
        get;
        init;
    }

    /// <summary>
    /// Content of the message being replied to (thread originator).
    /// </summary>
    public string? ReplyToContent {
        get;
        init;
    }

    /// <summary>
    /// Sender name of the message being replied to.
    /// </summary>
    public string? ReplyToSenderName {
        get;
        init;
    }

    /// <summary>
    /// Date of the message being replied to.
    /// </summary>
    public string? ReplyToMessageDate {
        // Held as text rather than DateTime, so it is not parsed here and sorting it is
        // string-based.
        get;
        init;
    }

    /// <summary>
    /// GUID of the origin message in a thread reply chain.
    /// </summary>
    public string? ThreadOriginatorGuid {
        get;
        init;
    }

    /// <summary>
    /// Part index of the origin message in a thread reply chain.
    /// </summary>
    public string? ThreadOriginatorPart {
        // A string even though it holds a part index.
        get;
        init;
    }

    /// <summary>
    /// True if the message has been edited.
    /// </summary>
    public bool? IsEdited {
        get;
        init;
    }

    /// <summary>
    /// True if the message has been read.
    /// </summary>
    public bool? IsRead {
        get;
        init;
    }

    /// <summary>
    /// True if the message was unsent (retracted).
    /// </summary>
    public bool? IsUnsent {
        get;
        init;
    }

    /// <summary>
    /// True if the message was deleted.
    /// </summary>
    public bool IsDeleted {
        // Unlike the nullable flags, this is a plain bool, so an unset value reads as not deleted.
        // DeletedAt may still be null when this is true.
        get;
        init;
    }

    /// <summary>
    /// Date the message was deleted.
    /// </summary>
    public DateTime? DeletedAt {
        get;
        init;
    }

    /// <summary>
    /// JSON array of edit event dates (e.g., ["2024-01-01", "2024-06-15"]).
    /// </summary>
    public string? DateEdited {
        // Stored as raw JSON text; consumers must parse it, and null means no edit data rather
        // than an empty array.
        get;
        init;
    }

    /// <summary>
    /// JSON array of past content entries (e.g., ["previous text 1", "previous text 2"]).
    /// </summary>
    public string? EditHistory {
        // Raw JSON text that pairs with DateEdited; nothing here enforces that both arrays have
        // the same length.
        get;
        init;
    }

    /// <summary>
    /// Send effect style identifier (e.g., "com.apple.messages.effect.CKEchoEffect").
    /// </summary>
    public string? ExpressiveSendStyleId {
        get;
        init;
    }

    /// <summary>
    /// True if the message was sent by Siri.
    /// </summary>
    public bool? IsSentBySiri {
        get;
        init;
    }

    /// <summary>
    /// Group event type from group_action_type (non-null when MessageType == 6).
    /// </summary>
    public int? GroupEventType {
        // Nothing here enforces the stated MessageType == 6 pairing, so check both before use.
        get;
        init;
    }

    /// <summary>
    /// JSON with group event details (e.g., {"groupTitle": "new name"}).
    /// </summary>
    public string? GroupEventData {
        get;
        init;
    }

    /// <summary>
    /// Bundle ID of the app extension that generated this message.
    /// </summary>
    public string? BalloonBundleId {
        get;
        init;
    }

    /// <summary>
    /// Raw payload data blob for app/extension messages.
    /// </summary>
    public byte[]? PayloadData {
        get;
        init;
    }

    /// <summary>
    /// Title from parsed app bundle URL (e.g., YouTube video title).
    /// </summary>
    public string? LinkPreviewTitle {
        get;
        init;
    }

    /// <summary>
    /// Description from parsed app bundle URL.
    /// </summary>
    public string? LinkPreviewDescription {
        get;
        init;
    }

    /// <summary>
    /// Site name from parsed app bundle URL (e.g., "YouTube").
    /// </summary>
    public string? LinkPreviewSiteName {
        get;
        init;
    }

    /// <summary>
    /// Image URL from parsed app bundle URL.
    /// </summary>
    public string? LinkPreviewImageUrl {
        get;
        init;
    }

    /// <summary>
    /// True if the message is scheduled to send later.
    /// </summary>
    public bool? IsScheduled {
        get;
        init;
    }

    /// <summary>
    /// Scheduled send time if the message is scheduled.
    /// </summary>
    public DateTime? ScheduledSendTime {
        get;
        init;
    }

    /// <summary>
    /// All reaction senders with their reaction type and optional emoji.
    /// Used for hoverable reaction icons in the frontend.
    /// </summary>
    public IReadOnlyList<ReactionDetail>? ReactionDetails {
        get;
        init;
    }

    /// <summary>
    /// Pre-loaded reaction pill PNG images keyed by reaction type name (e.g. "Heart", "Thumbs up").
    /// </summary>
    public IReadOnlyDictionary<string, byte[]>? ReactionPills {
        // The dictionary and the PNG byte arrays are shared by reference when the DTO is copied.
        get;
        init;
    }

    /// <summary>
    /// Integrity resolution rule tag for the message-integrity review queue (e.g. "LinkPreview", "UrlFallback",
    /// "AttachmentOnly", "TypedgraphReconstructed", or another known rule slug).
    /// </summary>
    public string? IntegrityResolution {
        get;
        init;
    }

    /// <summary>
    /// Hash of the attributedBody shape — groups messages of the same shape.
    /// </summary>
    public string? IntegrityLayoutFingerprint {
        get;
        init;
    }

    /// <summary>
    /// One human-readable sentence diagnosing why the message resisted automatic resolution.
    /// </summary>
    public string? IntegrityDiagnosticNote {
        get;
        init;
    }

    /// <summary>
    /// Poll data payload for poll messages (MessageType == 7); null for any other message.
    /// </summary>
    public string? PollData {
        // This is only a convention stated in the summary; the setter does not check MessageType.
        get;
        init;
    }
}
