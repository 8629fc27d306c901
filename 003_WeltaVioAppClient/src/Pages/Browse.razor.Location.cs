using System.Net.Http.Json;

using Microsoft.Extensions.Logging;

using WeltaVio.App.Client.Components.Diagnostics;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Pages;

public partial class Browse
{
  /// <summary>
  /// Thread "Go to Latest" pill pressed: re-seeds the newest page unless the thread already holds it,
  /// then asks the thread to scroll to the latest message.
  /// </summary>
  private async Task OnGoToLatestAsync()
  {
    var chatId = _selectedChatId;
    // The thread is already at the end. Reseeding the same newest page would cause a
    // no-op shift of its virtualization range, earlier bubbles disappearing and returning — so just
    // confirm the bottom and scroll within the loaded tail.
    if (chatId is null || _pagination.HoldsNewestPage)
    {
      _pagination.SetAtBottom(true);
      _scrollToLatestToken++;
      return;
    }
    // Same load-mutex the load-older / refresh paths hold, so a re-seed can't race an in-flight append.
    if (!_pagination.BeginLoad()) return;
    // Read after the lock so any list reload started later invalidates this response.
    int generation = _chatLoadGeneration;
    try
    {
      var response = await ServiceClient.GetMessagesAsync(
        chatId,
        pageIndex: -1,
        pageSize: 200,
        showDeleted: _chatQuery.ShowDeleted);
      if (generation != _chatLoadGeneration
        || !string.Equals(_selectedChatId, chatId, StringComparison.Ordinal))
        return;
      if (!response.Success)
      {
        Logger.LogWarning("Go-to-latest re-seed failed for chat {ChatId}: {ErrorCode} {ErrorMessage}",
          chatId, response.ErrorCode, response.ErrorMessage);
        return;
      }
      _pagination.AppendNewestPage(response.Messages, response.PageIndex, response.PageCount);
      _messages = _pagination.Messages.ToList();
      _redactionBodies = ToRedactionBodies(_messages);
      _scrollToLatestToken++;
      StateHasChanged();
    }
    finally
    {
      // Released in finally so a failed or stale re-seed does not lock every later page load.
      _pagination.EndLoad();
    }
  }

  /// <summary>
  /// Thread "Go to Earliest" pill pressed: replaces the loaded window with the chronological start,
  /// then asks the thread to scroll to the earliest message.
  /// </summary>
  private async Task OnGoToEarliestAsync()
  {
    var chatId = _selectedChatId;
    if (chatId is null) return;

    // Already holding the earliest page: the pill is just a scroll back to the top — re-seeding the
    // same page would cost a round trip and a scroll reset for no reason.
    if (!_pagination.HasMoreMessages)
    {
      _pagination.SetAtTop(true);
      _scrollToEarliestToken++;
      return;
    }

    if (!_pagination.BeginLoad()) return;
    int generation = _chatLoadGeneration;
    try
    {
      GetMessagesResponse response = await ServiceClient.GetMessagesAsync(
        chatId,
        pageIndex: 0,
        pageSize: 200,
        showDeleted: _chatQuery.ShowDeleted);
      if (generation != _chatLoadGeneration
        || !string.Equals(_selectedChatId, chatId, StringComparison.Ordinal))
        return;
      if (!response.Success)
      {
        Logger.LogWarning("Go-to-earliest re-seed failed for chat {ChatId}: {ErrorCode} {ErrorMessage}",
          chatId, response.ErrorCode, response.ErrorMessage);
        return;
      }
      // Replaces the loaded window instead of prepending, so jumping to the start never loads the
      // whole history.
      _pagination.ReplaceWithEarliestPage(response.Messages, response.PageCount);
      _messages = _pagination.Messages.ToList();
      _redactionBodies = ToRedactionBodies(_messages);
      _scrollToEarliestToken++;
      StateHasChanged();
    }
    finally
    {
      _pagination.EndLoad();
    }
  }

  /// <summary>
  /// Thread reports it returned to (or left) the timeline's end: flips pagination's
  /// at-bottom state so <see cref="GoToLatestVisible"/> reevaluates.
  /// </summary>
  private void OnThreadAtBottomChanged(bool atBottom)
  {
    // Ignores a report that would not change the state, avoiding a render per scroll event.
    if (_pagination.IsViewingHistory == !atBottom) return;
    _pagination.SetAtBottom(atBottom);
    StateHasChanged();
  }

  /// <summary>The thread reports its scroll position reached (or left) the top of the loaded window:
  /// flips pagination's at-top state and repaints.</summary>
  private void OnThreadAtTopChanged(bool atTop)
  {
    if (_pagination.IsAtTop == atTop) return;
    _pagination.SetAtTop(atTop);
    StateHasChanged();
  }

  /// <summary>
  /// Loads the next older page and prepends it above the loaded rows.
  /// </summary>
  private async Task OnLoadOlderMessagesAsync()
  {
    // Concurrent back-page requests can race; BeginLoad permits exactly one.
    string? chatId = _selectedChatId;
    if (chatId is null) return;
    int? pageIndex = _pagination.NextOlderPageIndex;
    // No older page index means the thread already reaches its start.
    if (pageIndex is not int olderPageIndex) return;
    if (!_pagination.BeginLoad()) return;
    int generation = _chatLoadGeneration;
    try
    {
      var response = await ServiceClient.GetMessagesAsync(
        chatId,
        pageIndex: olderPageIndex,
        pageSize: 200,
        showDeleted: _chatQuery.ShowDeleted);

      // A chat switch during the in-flight load must not prepend
      // the old requested chat's rows into the new chat's thread.
      if (generation != _chatLoadGeneration
        || !string.Equals(_selectedChatId, chatId, StringComparison.Ordinal)) return;

      if (!response.Success)
      {
        Logger.LogWarning("Back-page fetch failed for chat {ChatId} page {PageIndex}: {ErrorCode} {ErrorMessage}",
          chatId, olderPageIndex, response.ErrorCode, response.ErrorMessage);
        return;
      }

      // Rows change only when pagination accepts the page; a rejected page leaves the thread
      // unchanged.
      if (_pagination.PrependOlderPage(response.Messages, olderPageIndex))
      {
        _messages = _pagination.Messages.ToList();
        _redactionBodies = ToRedactionBodies(_messages);
        StateHasChanged();
      }
    }
    finally
    {
      _pagination.EndLoad();
    }
  }
}
