/*
 * Links one contact to one chat, with a soft-delete flag and UTC timestamps defaulting to
 * construction time.
 */
namespace WeltaVio.Core.Models;

public class ChatContact
{
    public required string ChatId { get; init; }

    public required string ContactId { get; init; }

    public bool IsDeleted { get; init; }

    public DateTime? DeletedAt { get; init; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
