namespace WeltaVio.Service.Models;

/// <summary>
/// Represents a search result.
/// </summary>
public class SearchResult
{
    /// <summary>Message identifier</summary>
    public required string MessageId { get; init; }

    /// <summary>Chat identifier</summary>
    public required string ChatId { get; init; }

    /// <summary>Chat display name</summary>
    public string? ChatName { get; init; }

    /// <summary>Sender identifier</summary>
    public string? SenderId { get; init; }

    /// <summary>Sender display name</summary>
    public string? SenderName { get; init; }

    /// <summary>Full message content</summary>
    public string? Content { get; init; }

    /// <summary>Snippet with highlighted matches</summary>
    public string? Snippet { get; init; }

    /// <summary>FTS5 relevance score</summary>
    public double Rank { get; init; }

    /// <summary>Message timestamp</summary>
    public DateTime MessageDate { get; init; }

    /// <summary>Whether the message was sent by the user</summary>
    public bool IsSent { get; init; }

    /// <summary>Whether the message is an iMessage</summary>
    public bool IsIMessage { get; init; }

    /// <summary>Whether the message was read</summary>
    public bool IsRead { get; init; }

    /// <summary>Whether the message was deleted</summary>
    public bool IsDeleted { get; init; }

    /// <summary>Deletion timestamp</summary>
    public DateTime? DeletedAt { get; init; }

    /// <summary>Creation timestamp</summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>Last update timestamp</summary>
    public DateTime UpdatedAt { get; init; }
}
