namespace WeltaVio.Service.Models;

/// <summary>
/// Represents a conversation from chat.db.
/// NOTE: IsGroup is computed from ChatHandleJoin, ParticipantCount from ChatHandleJoin
/// </summary>
public class Conversation
{
    /// <summary>Chat ID (text)</summary>
    public required string ChatId { get; set; }

    /// <summary>Chat display name</summary>
    public required string DisplayName { get; set; }

    /// <summary>Whether this is a group chat (computed: COUNT(*) from ChatHandleJoin &gt; 1)</summary>
    public bool IsGroup { get; set; }

    /// <summary>Number of participants in the chat</summary>
    public int ParticipantCount { get; set; }

    /// <summary>
    /// Pre-computed preview text from the most recent message.
    /// NULL = no messages exist (handle as placeholder "No messages" in UI).
    /// Populated during extraction for O(1) display without joins.
    /// </summary>
    public string? LastMessageContent { get; set; }

    /// <summary>
    /// UTC timestamp of the most recent message in this conversation.
    /// NULL = no messages exist.
    /// Used for chronological sorting without full message query.
    /// </summary>
    public DateTime? LastMessageDate { get; set; }

    /// <summary>
    /// Whether the most recent message was iMessage (true) or SMS/RCS (false).
    /// NULL = no messages exist.
    /// </summary>
    public bool? LastMessageIsIMessage { get; set; }

    /// <summary>
    /// Type of service the most recent message was sent via.
    /// NULL = no messages exist.
    /// </summary>
    public int? LastMessageType { get; set; }

    /// <summary>
    /// Service type of the most recent message (SMS, iMessage, RCS).
    /// NULL = no messages exist.
    /// </summary>
    public string? LastMessageServiceType { get; set; }

    /// <summary>
    /// Whether the most recent message has an attachment.
    /// NULL = no messages exist.
    /// </summary>
    public bool? LastMessageHasAttachment { get; set; }

    /// <summary>Whether this conversation is from a known contact in AddressBook</summary>
    public bool HasContact { get; set; }

    /// <summary>Whether the user has set a custom name for this conversation</summary>
    public bool HasCustomName { get; set; }

    /// <summary>Whether the conversation name was removed during state transitions</summary>
    public bool NameRemoved { get; set; }

    /// <summary>Creation timestamp</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Last update timestamp</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
