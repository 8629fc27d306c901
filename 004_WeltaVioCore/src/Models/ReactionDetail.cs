namespace WeltaVio.Core.Models;

/// <summary>
/// Per-reaction audit detail.
/// </summary>
public sealed record ReactionDetail(
    string Guid,
    int AssociatedMessageType,
    string? Emoji,
    string? StickerAttachmentGuid,
    string? SenderDisplayName,
    DateTime UtcTimestamp,
    string? EmojiImageShortDescription = null);
