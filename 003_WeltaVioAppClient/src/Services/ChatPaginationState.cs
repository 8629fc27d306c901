using System;
using System.Collections.Generic;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Pure pagination model for the chat body: the components own the UI flags and
/// communicate through these methods/properties so the logic is unit-testable
/// without template rendering.
///
/// Page indices are absolute backend indices. Older pages are prepended above
/// the kept ones.
/// </summary>
internal sealed class ChatPaginationState
{
    /// <summary>
    /// Holds the loaded pages in display order, oldest first. Older pages are inserted at index 0.
    /// </summary>
    private readonly List<MessageDto> _messages = new();
    /// <summary>
    /// Incremented by Reset and BeginLoad, so a load that finishes after a newer one started cannot
    /// clear IsLoadingMore.
    /// </summary>
    private int _loadToken;

    /// <summary>
    /// Absolute backend index of the topmost loaded page, or -1 when nothing is
    /// loaded yet.
    /// </summary>
    internal int CurrentPageIndex { get; private set; } = -1;
    /// <summary>
    /// Total page count as last reported with the newest or earliest page. Prepending does not
    /// change it.
    /// </summary>
    internal int PageCount { get; private set; }

    /// <summary>Older pages exist (the top of the accumulated list is not page 0).</summary>
    internal bool HasMoreMessages => CurrentPageIndex > 0;

    /// <summary>
    /// Single-flight gate: BeginLoad refuses while this is set.
    /// </summary>
    internal bool IsLoadingMore { get; private set; }

    /// <summary>
    /// Set by the view's scroll handling: the user is away from the tail.
    /// </summary>
    internal bool IsViewingHistory { get; private set; }

    /// <summary>
    /// Set by the view's scroll handling: the user is at the top of the loaded
    /// messages.
    /// </summary>
    internal bool IsAtTop { get; private set; }

    /// <summary>Nothing older is left to load: reached page 0 with its top in view.</summary>
    internal bool IsAtEarliest =>
        HasLoaded && !HasMoreMessages && IsAtTop;

    /// <summary>
    /// True while the accumulated list ends with the chat's NEWEST page.
    /// </summary>
    internal bool HoldsNewestPage { get; private set; }

    internal IReadOnlyList<MessageDto> Messages => _messages;

    /// <summary>
    /// CurrentPageIndex is -1 until a newest or earliest page is stored, so HasLoaded is false
    /// after construction and after Reset.
    /// </summary>
    internal bool HasLoaded => CurrentPageIndex >= 0;

    internal void Reset()
    {
        _messages.Clear();
        CurrentPageIndex = -1;
        PageCount = 0;
        IsLoadingMore = false;
        // Bumping the token here makes any load still in flight a stale one, so its EndLoad(token)
        // leaves the gate alone.
        _loadToken++;
        IsViewingHistory = false;
        IsAtTop = false;
        HoldsNewestPage = false;
    }

    /// <summary>
    /// Returns false without changing the token when a load is already running, so the caller must
    /// not await or end a load it did not begin.
    /// </summary>
    internal bool BeginLoad()
    {
        if (IsLoadingMore)
        {
            return false;
        }

        IsLoadingMore = true; 
        _loadToken++;
        return true;
    }

    /// <summary>
    /// Monotonic id of the newest data load (BeginLoad or Reset). Capture it
    /// BEFORE awaiting a load and pass it to EndLoad(int) afterwards.
    /// </summary>
    internal int CurrentLoadToken => _loadToken;
 
    /// <summary>
    /// Clears the gate unconditionally.
    /// </summary>
    internal void EndLoad() => IsLoadingMore = false;
 
    /// <summary>
    /// token is the CurrentLoadToken captured before the await this load began.
    /// The gate is only released when no newer load or reset has happened since.
    /// </summary>
    internal void EndLoad(int token)
    {
        // A stale token, from before a Reset or a later BeginLoad, is ignored so it cannot release
        // a newer load's gate.
        if (token == _loadToken)
        {
            IsLoadingMore = false;
        }
    }

    /// <summary>
    /// Replaces the page with the newest page (bottom) and clears viewing-history.
    /// A negative resolvedPageIndex resolves to the last page of pageCount.
    /// </summary>
    internal void AppendNewestPage(
        IReadOnlyList<MessageDto> messages, int resolvedPageIndex, int pageCount)
    {
        _messages.Clear();
        _messages.AddRange(messages);
        PageCount = pageCount;
        // Example: pageCount 5 with index -1 gives page 4. pageCount 0 gives page 0, not -1, so
        // HasLoaded becomes true even for an empty chat.
        CurrentPageIndex = resolvedPageIndex >= 0
            ? resolvedPageIndex
            : Math.Max(0, pageCount - 1);
        IsViewingHistory = false;
        HoldsNewestPage = true;
        IsAtTop = false;
    }

    /// <summary>
    /// Replaces the page with the newest page while keeping the viewing-history
    /// and at-top flags as they were.
    /// </summary>
    internal void RefreshNewestPage(
        IReadOnlyList<MessageDto> messages, int resolvedPageIndex, int pageCount)
    {
        // AppendNewestPage clears both scroll flags, so they are saved first and restored
        // afterwards.
        bool wasViewingHistory = IsViewingHistory;
        bool wasAtTop = IsAtTop;
        AppendNewestPage(messages, resolvedPageIndex, pageCount);
        IsViewingHistory = wasViewingHistory;
        IsAtTop = wasAtTop;
    }

    /// <summary>
    /// Replaces the page with the EARLIEST page (beginning of the chat) and marks
    /// the view as viewing history.
    /// </summary>
    internal void ReplaceWithEarliestPage(IReadOnlyList<MessageDto> messages, int pageCount)
    {
        _messages.Clear();
        _messages.AddRange(messages);
        PageCount = pageCount;
        // Page 0 is the earliest, so HasMoreMessages becomes false and nothing older can be
        // prepended.
        CurrentPageIndex = 0;
        IsViewingHistory = true;
        IsAtTop = true;
        HoldsNewestPage = false;
    }

    /// <summary>
    /// Next older page to prepend, or null when older pages do not exist.
    /// </summary>
    internal int? NextOlderPageIndex =>
        HasMoreMessages ? CurrentPageIndex - 1 : null;

    /// <summary>
    /// Prepends the page directly above the current top page. Returns false when
    /// nothing is loaded or the page is not the next older one.
    /// </summary>
    internal bool PrependOlderPage(IReadOnlyList<MessageDto> messages, int pageIndex)
    {
        // Only the page exactly one above the current top is accepted. Example: top page 3 accepts
        // page 2 only, which keeps the list contiguous and blocks duplicate prepends.
        if (!HasLoaded || pageIndex < 0 || pageIndex != CurrentPageIndex - 1)
        {
            return false;
        }

        _messages.InsertRange(0, messages);
        CurrentPageIndex = pageIndex;
        // New content now sits above the view, so the user is no longer at the top until the
        // scroll handler says so.
        IsAtTop = false;
        return true;
    }

    /// <summary>
    /// Updates the viewing-history flag from the view's scroll handling.
    /// </summary>
    internal void SetAtBottom(bool atBottom)
    {
        IsViewingHistory = !atBottom;
    }

    /// <summary>
    /// Sets or clears the at-top flag from the view's scroll handling.
    /// </summary>
    internal void SetAtTop(bool atTop)
    {
        IsAtTop = atTop;
    }
}
