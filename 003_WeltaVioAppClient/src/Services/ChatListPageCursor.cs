namespace WeltaVio.App.Client.Services;

/// <summary>
/// Paging cursor for the next chat-list request (BeforeDate/AfterChatId/AfterName).
/// </summary>
internal readonly record struct ChatListPageCursor(
    System.DateTime? BeforeDate,
    string? AfterChatId,
    string? AfterName);
