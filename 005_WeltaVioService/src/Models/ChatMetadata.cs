namespace WeltaVio.Service.Models;

/// <summary>
/// Chat metadata calculated from chat_handle_join and chat_message_join.
/// </summary>
public class ChatMetadata
{
    /// <summary>
    /// Chat GUID.
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// Auto-increment primary key from chat.ROWID (iOS schema).
    /// Used as chat_id foreign key in chat_message_map.
    /// </summary>
    public required long ChatRowId { get; init; }

    /// <summary>
    /// The iOS chat.chat_identifier value (null for legacy rows).
    /// </summary>
    public string? ChatIdentifier { get; init; }

    /// <summary>
    /// Participant list (2+ participants = group chat).
    /// </summary>
    public required List<string> ParticipantIds { get; init; }

    /// <summary>
    /// Whether this is a group chat.
    /// </summary>
    public required bool IsGroup { get; init; }

    /// <summary>
    /// Generated display name from participants.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Whether the chat had a user-defined display name (from chat.display_name column).
    /// </summary>
    public bool HasCustomName { get; init; }

    /// <summary>
    /// Whether the chat's user-defined name was explicitly cleared by the user
    /// (chat.name was the empty string '' in chat.db), as distinct from never having had a name set.
    /// Lets us restore real inbox fidelity — iOS Messages only shows the formal "Details"
    /// group-naming row for chats whose name was deliberately removed, not just any unnamed chat
    /// (which would cover merely-inactive/old chats too, since the UI only needs a live update to
    /// reveal the row, never a new message actually posted to that chat).
    /// </summary>
    public bool NameRemoved { get; init; }
}
