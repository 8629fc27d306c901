using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Paged conversation listing with optional date window and search across names and content.
/// </summary>
[MessageContract(ResponseType = typeof(GetChatsResponse))]
public class GetChatsRequest : PagedQueryRequest
{
    /// <summary>Sort order for the conversation list. Maps to SQL <c>ORDER BY</c>.</summary>
    public ConversationSortOrder SortBy
    {
        // The typed view of the SortCols wire field: any clause other than the most-recent one
        // reads as Alphabetic.
        get => !string.IsNullOrWhiteSpace(SortCols) && SortCols != "LastMessageDate DESC"
            ? ConversationSortOrder.Alphabetic
            : ConversationSortOrder.MostRecent;
        // The alphabetic clause ends with ChatId as a unique tie-break, which keeps the
        // AfterName/AfterChatId keyset cursor stable. Any other stored SortCols string reads back
        // as Alphabetic.
        set => SortCols = value == ConversationSortOrder.Alphabetic
            ? "DisplayName COLLATE NOCASE, ChatId"
            : "LastMessageDate DESC";
    }

    /// <summary>
    /// Upper bound (exclusive) on <c>LastMessageDate</c> — i.e. list conversations whose most
    /// recent message is strictly before this instant.
    /// </summary>
    public DateTime? BeforeDate { get; set; }

    /// <summary>When true, conversations whose every visible message was deleted on the device are
    /// omitted — the shipped default.</summary>
    public bool ExcludeFullyDeletedChats { get; set; } = true;

    /// <summary>When true, the system-generated <c>Unknown</c> row (the orphaned-message
    /// bucket) is omitted — the shipped default.</summary>
    public bool ExcludeUnknown { get; set; } = true;

    /// <summary>Whether the search string matches only chat names, or names and message text.</summary>
    public SearchScope SearchScope { get; set; } = SearchScope.NamesAndContent;

    /// <summary>
    /// Lower bound (inclusive) on <c>LastMessageDate</c> — list conversations whose most recent
    /// message is at or after this instant.
    /// </summary>
    public DateTime? WindowStart { get; set; }

    /// <summary>
    /// Keyset boundary on the unique <c>ChatId</c> tie-break: the last chat of the previously
    /// fetched page. Pair with <see cref="AfterName"/>; both null on the first page.
    /// </summary>
    public string? AfterChatId { get; set; }

    /// <summary>
    /// Name of the last chat of the previously fetched page — paired with
    /// <see cref="AfterChatId"/> for the keyset cursor.
    /// </summary>
    public string? AfterName { get; set; }

    /// <summary>
    /// Whether to match message text on the search term, not just the chat name.
    /// </summary>
    public bool IncludeMessageTexts { get; set; }

    /// <summary>
    /// Whether to run the separate COUNT query producing
    /// <see cref="GetChatsResponse.TotalCount"/>/<see cref="GetChatsResponse.PageCount"/>.
    /// </summary>
    public bool IncludeTotalCount { get; set; } = true;
}
