using System;
using System.Collections.Generic;
using System.Linq;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Stable ordering for a chat list page. Ties break on ChatId so no row is
/// picked twice or skipped between pages.
/// </summary>
internal static class ChatListSort
{
    /// <summary>
    /// Null names sort as empty and null dates as DateTime.MinValue, so undated chats go last in
    /// recency order. The ordinal ChatId tie-break keeps equal keys in one fixed order across
    /// calls.
    /// </summary>
    internal static IReadOnlyList<ChatDto> Order(
        IReadOnlyList<ChatDto> chats,
        ChatSortOrder order) =>
        order == ChatSortOrder.Alphabetical
            ? chats
                .OrderBy(c => c.DisplayName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.ChatId, StringComparer.Ordinal)
                .ToList()
            : chats
                .OrderByDescending(c => c.LastMessageDate ?? DateTime.MinValue)
                .ThenBy(c => c.ChatId, StringComparer.Ordinal)
                .ToList();
}
