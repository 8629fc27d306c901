/*
 * Narrows a chat list to chats with a contact, unless the state opts in to unknown chats. The
 * default state, with IncludeUnknown false, hides them.
 */
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

internal readonly record struct ChatListFilterState(bool IncludeUnknown = false);

internal static class ChatListFilter
{
    internal static IReadOnlyList<ChatDto> Apply(
        IReadOnlyList<ChatDto> chats,
        ChatListFilterState state)
    {
        return chats.Where(c => Matches(c, state)).ToList();
    }

    internal static bool Matches(ChatDto chat, ChatListFilterState state) =>
        state.IncludeUnknown || chat.HasContact;
}
