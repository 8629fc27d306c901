/*
 * Accumulates pages of chats for an incrementally loaded list. Callers wrap each fetch in
 * BeginLoad/EndLoad, pass results to AppendPage, and ask BuildCursor for the next page's key. The
 * first page fixes the sort order, and a later page with a different order restarts the list.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

internal sealed class ChatListPaginationState
{
    private readonly List<ChatDto> _chats = new();

    internal IReadOnlyList<ChatDto> Chats => _chats;
    internal ConversationSortOrder SortBy { get; private set; }
    internal bool HasMore { get; private set; }
    internal bool HasLoaded { get; private set; }
    internal bool IsLoadingMore { get; private set; }
    internal bool CanLoadMore => HasLoaded && HasMore && !IsLoadingMore;

    internal void Reset()
    {
        _chats.Clear();
        HasMore = false;
        HasLoaded = false;
        IsLoadingMore = false;
        SortBy = default;
    }

    /// <summary>
    /// Returns false while a load is running, which refuses overlapping requests. A true result
    /// must be paired with EndLoad, or CanLoadMore stays false.
    /// </summary>
    internal bool BeginLoad()
    {
        if (IsLoadingMore)
        {
            return false;
        }

        IsLoadingMore = true;
        return true;
    }

    internal void EndLoad()
    {
        IsLoadingMore = false;
    }

    internal void AppendPage(IReadOnlyList<ChatDto> chats, bool hasMore, ConversationSortOrder sortBy)
    {
        ArgumentNullException.ThrowIfNull(chats);

        if (!HasLoaded)
        {
            SortBy = sortBy;
        }

        if (HasLoaded && sortBy != SortBy)
        {
            // A changed sort order drops the old list instead of mixing page boundaries.
            _chats.Clear();
            SortBy = sortBy;
        }

        foreach (var chat in chats)
        {
            // Chats already held, matched by ordinal ChatId, are skipped so that overlapping pages
            // do not duplicate rows.
            if (!ContainsChat(chat.ChatId))
            {
                _chats.Add(chat);
            }
        }

        HasMore = hasMore;
        HasLoaded = true;
    }

    internal ChatListPageCursor? BuildCursor()
    {
        if (_chats.Count == 0)
        {
            return null;
        }

        var last = _chats[^1];
        if (string.IsNullOrEmpty(last.ChatId))
        {
            return null;
        }

        // Under DisplayName sort the cursor is the last row's ChatId and DisplayName; any other
        // order uses its LastMessageDate. A last row with no id, or with no name under name sort,
        // yields null.
        if (SortBy == ConversationSortOrder.DisplayName)
        {
            if (string.IsNullOrEmpty(last.DisplayName))
            {
                return null;
            }

            return new ChatListPageCursor(BeforeDate: null, last.ChatId, last.DisplayName);
        }

        return new ChatListPageCursor(last.LastMessageDate, last.ChatId, AfterName: null);
    }

    private bool ContainsChat(string chatId)
    {
        foreach (var chat in _chats)
        {
            if (string.Equals(chat.ChatId, chatId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
