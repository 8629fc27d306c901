/*
 * Immutable chat-list query options: sort order, unknown and deleted filters, and search text with
 * its scope; IncludeUnknown is the negation of HideUnknown.
 */
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Services;

public readonly record struct ChatListQueryState(
    ConversationSortOrder SortBy = default,
    bool HideUnknown = false,
    bool ShowDeleted = false,
    string? SearchText = null,
    SearchScope SearchScope = SearchScope.Everything)
{
    public bool IncludeUnknown => !HideUnknown;
}
