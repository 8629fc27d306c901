using System.Net.Http.Json;

using Microsoft.Extensions.Logging;

using WeltaVio.App.Client.Components.Diagnostics;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Pages;

public partial class Browse
{
  // ── Coalesced live device refresh ──

  /// <summary>
  /// This component's Extraction-Completed refresh: the chat-list reload, then the newest-page thread
  /// refresh, then clearing the resolved redactions so they re-resolve. Any failure keeps the loaded
  /// surfaces displayed (the catch returns) — never blanks a healthy chat on a mid-refresh error.
  /// </summary>
  private async Task RefreshAfterExtractionAsync()
  {
    // Captured up front: the chat open when the push arrived is the one refreshed, even if the
    // selection changes during the awaits.
    string? chatId = _selectedChatId;
    // A thread load already holds the lock: skip this pass rather than overlap it.
    if (!string.IsNullOrEmpty(chatId) && !_pagination.BeginLoad())
    {
      return;
    }

    // The load token is read after BeginLoad so EndLoad releases exactly this refresh's hold.
    int loadToken = _pagination.CurrentLoadToken;

    try
    {
      // The chat list reload is awaited first; it advances the generation, which the thread fetch
      // below then anchors to.
      await LoadChatsAsync();
      if (string.IsNullOrEmpty(chatId))
        return;

      int generation = _chatLoadGeneration;

      // Page index -1 asks for the newest page.
      GetMessagesResponse response = await ServiceClient.GetMessagesAsync(chatId, -1, 200,
        showDeleted: _chatQuery.ShowDeleted);

      // A newer chat-list load or a different open chat makes this response stale.
      if (generation != _chatLoadGeneration
        || !string.Equals(_selectedChatId, chatId, StringComparison.Ordinal))
        return;

      if (!response.Success)
      {
        // Silent keep: the populated thread stays as it is.
        Logger.LogWarning("Post-extraction refresh failed for chat {ChatId}: {ErrorCode} {ErrorMessage}",
          chatId, response.ErrorCode, response.ErrorMessage);
        return;
      }

      // Replaces only the newest page, keeping any older pages loaded above it.
      _pagination.RefreshNewestPage(response.Messages, response.PageIndex, response.PageCount);
      _messages = _pagination.Messages.ToList();
      _redactionBodies = ToRedactionBodies(_messages);

      // Clear this chat's resolved map and force its re-run: a re-extraction can move the span
      // bodies underneath an unchanged message set.
      ClearResolvedRedactions();

      StateHasChanged();
    }
    catch
    {
      // Renders whatever state is current so the loading flag from the chat reload does not stay
      // stuck.
      StateHasChanged();
    }
    finally
    {
      // The retained buffer remains readable while this revalidation ends; a successful
      // revalidation replaced it above, a failure kept it.
      if (!string.IsNullOrEmpty(chatId))
      {
        // Only released when it was taken: BeginLoad is skipped when no chat is open.
        _pagination.EndLoad(loadToken);
      }
    }
  }
}
