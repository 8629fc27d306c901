/*
 * Read-only snapshot of one chat: identity, display name, group flag, participant count,
 * timestamps and a preview of its last message.
 */
namespace WeltaVio.Core.Models;

public class Chat
{
    public required string ChatId { get; init; }

    public required string DisplayName { get; init; }

    public bool IsGroup { get; init; }

    public int ParticipantCount { get; init; }

    /// <summary>
    /// CreatedAt and UpdatedAt default to the UTC time of construction when an initializer omits
    /// them.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    public string? LastMessageContent { get; init; }

    public DateTime? LastMessageDate { get; init; }

    public bool? LastMessageIsIMessage { get; init; }
    public int? LastMessageType { get; init; }
    public string? LastMessageServiceType { get; init; }
    public bool? LastMessageHasAttachment { get; init; }
}
