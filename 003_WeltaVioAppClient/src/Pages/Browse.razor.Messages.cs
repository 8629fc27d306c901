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
  /// The active <see cref="IActiveDeviceProvider.ActiveDeviceChanged"/> handler: a device selection flips
  /// the active source — clear the thread + chat list and reload for the new device rather than leaving
  /// the previous device's content up.
  /// </summary>
  private async void OnActiveDeviceChanged(object? sender, EventArgs e)
  {
    // Device change events arrive off the dispatcher; the whole reset runs inside InvokeAsync. The
    // method is async void, so an exception here is not observed by a caller.
    await InvokeAsync(async () =>
    {
      // Hold a neutral loading screen and clear visible state before awaiting the new list: a stale
      // chat list, thread, or export canvas never remains actionable for the new source.
      _chatsLoading = true;
      _selectedChatId = null;
      ClearPendingExportRequest();
      _exportCanvasOpen = false;
      _exportViewId = null;
      _messages = [];
      _threadLoadState = ThreadLoadState.NotLoaded;
      _redactionBodies = [];
      ClearResolvedRedactions();
      _attachments = [];
      // Pagination reset happens before the chat reload so no thread page from the old device can
      // be appended afterwards.
      _pagination.Reset();

      await WithCaptureSettleAsync(LoadChatsAsync);
      StateHasChanged();
    });
  }

  /// <summary>
  /// Chat List row pressed: when the list is showing a message search, the term seeds the thread-level
  /// search so the thread opens with it visible. Other scopes open at the latest page — they never seed.
  /// </summary>
  private async Task OnChatSelectedAsync(ChatDto chat)
  {
    // Only a message-content search seeds the thread; a blank term gives a null seed.
    _messageSearchSeed = _chatQuery.SearchScope == SearchScope.ContainsUnfiltered
      && !string.IsNullOrWhiteSpace(_chatQuery.SearchText)
        ? _chatQuery.SearchText
        : null;
    // The token bumps on every pick, even with no seed, so picking the same chat and term again
    // re-applies the seed.
    _messageSearchSeedToken++;
    await OpenChatAsync(chat.ChatId, chat.IsGroup);
  }

  /// <summary>
  /// Message-search result picked: open its chat.
  /// </summary>
  private async Task OnSearchResultSelectedAsync(SearchResultDto r)
  {
    var chat = _chats.FirstOrDefault(c => string.Equals(c.ChatId, r.ChatId, StringComparison.Ordinal));
    // A result for a chat not in the loaded list opens as a one-to-one chat.
    await OpenChatAsync(r.ChatId, chat?.IsGroup ?? false);
  }

  /// <summary>
  /// The rail's Exit control: forwards to the shell's leave request; when the shell supplies none,
  /// it notifies the hosted native control directly.
  /// </summary>
  private Task OnExitRequested()
  {
    // Without a bound OnExit delegate the exit goes straight to the native host through JS.
    return OnExit.HasDelegate ? OnExit.InvokeAsync() : ShellExitNotifier.RequestExitAsync(Js);
  }

  /// <summary>Opens one message attachment in its fullscreen <see cref="MediaViewerOverlay"/> instance.</summary>
  private void OpenMediaViewer(string attachmentId)
  {
    _mediaViewerAttachmentId = attachmentId;
    _mediaViewerOpen = true;
  }

  /// <summary>Dismisses the mounted media viewer.</summary>
  private void CloseMediaViewer() => _mediaViewerOpen = false;

  private void OnFindDone()
  {
    _findDismissed = true;
  }

  /// <summary>Opens a chat's thread: awaited by BOTH the list-row pick and the message-search jump,
  /// so the jump lands in the freshly-loaded conversation. The prior chat's thread state is cleared first.</summary>
  private Task OpenChatAsync(string chatId, bool isGroup)
  {
    // All thread state is cleared synchronously before any await, so the first render after the
    // pick never shows the old chat.
    _selectedChatId = chatId;
    _selectedIsGroup = isGroup;
    _pagination.Reset();
    _messages = [];
    _redactionBodies = [];
    _attachments = [];
    // The prior chat's span presentation is not authoritative for the incoming one.
    ClearResolvedRedactions();

    _threadLoadState = ThreadLoadState.Loading;

    return WithCaptureSettleAsync(async () =>
    {
      // A superseded load (another chat opened, or the chat list reloaded) is discarded by the
      // generation check below.
      int generation = _chatLoadGeneration;
      try
      {
        // The two reads are independent: both issue together and both are awaited before the swap.
        var measuredRequest = System.Diagnostics.Stopwatch.StartNew();
        var messagesRequest = ServiceClient.GetMessagesAsync(chatId,
          pageIndex: -1,
          pageSize: 200,
          showDeleted: _chatQuery.ShowDeleted);
        var attachmentsRequest = ServiceClient.GetAttachmentsForChatAsync(chatId);
        // Both reads are awaited together; a failure in either lands in the catch and shows the
        // retry card.
        await Task.WhenAll(messagesRequest, attachmentsRequest);
        measuredRequest.Stop();

        // Stale when the chat list reloaded or another chat was opened; this response is dropped
        // without touching state.
        if (generation != _chatLoadGeneration
          || !string.Equals(_selectedChatId, chatId, StringComparison.Ordinal)) return;

        var response = messagesRequest.Result;

        if (!response.Success)
        {
          _threadLoadState = ThreadLoadState.Failed;
          Logger.LogWarning("Message fetch failed for chat {ChatId}: {ErrorCode} {ErrorMessage}",
            chatId, response.ErrorCode, response.ErrorMessage);
          return;
        }
        _pagination.AppendNewestPage(response.Messages, response.PageIndex, response.PageCount);
        var materializeTimer = System.Diagnostics.Stopwatch.StartNew();
        _messages = _pagination.Messages.ToList();
        materializeTimer.Stop();
        var bodyTimer = System.Diagnostics.Stopwatch.StartNew();
        _redactionBodies = ToRedactionBodies(_messages);
        bodyTimer.Stop();
        // Diagnostic-only: compare server latency with frontend materialization/body shaping.
        Logger.LogWarning(
          "[PERF-2677] Chat open: chatId={ChatId} pageIndex={PageIndex} rows={Rows} requestMs={RequestMs} materializeMs={MaterializeMs} redactionBodiesMs={RedactionMs}",
          chatId, response.PageIndex, _messages.Count, measuredRequest.ElapsedMilliseconds,
          materializeTimer.ElapsedMilliseconds, bodyTimer.ElapsedMilliseconds);

        // One bundled attachments envelope per chat open.
        var attachmentsResponse = attachmentsRequest.Result;
        // A failed attachment read still opens the thread, just with no attachments.
        _attachments = attachmentsResponse.Success ? attachmentsResponse.Attachments : [];
        _threadLoadState = ThreadLoadState.Loaded;
      }
      catch (Exception ex)
      {
        // Skip state writes after a superseding generation: the newer chat must not show an old Retry card.
        if (generation == _chatLoadGeneration
          && string.Equals(_selectedChatId, chatId, StringComparison.Ordinal))
        {
          _threadLoadState = ThreadLoadState.Failed;
        }
        Logger.LogWarning(ex, "Message fetch threw for chat {ChatId}", chatId);
      }
    });
  }

  /// <summary>Retry card pressed: re-open the same chat.</summary>
  private Task RetryOpenChatAsync()
  {
    var chatId = _selectedChatId;

    return chatId is null ? Task.CompletedTask : OpenChatAsync(chatId, _selectedIsGroup);
  }

  /// <summary>
  /// Subscribes this component to the per-device extraction-completed bridge so a
  /// finished extraction refreshes Browse live; <see cref="Dispose"/> then disposes this subscription.
  /// </summary>
  private async Task ConnectExtractionRefreshAsync()
  {
    try
    {
      await DeviceEvents.EnsureStartedAsync(CancellationToken.None);
      // Bind BEFORE the post-await check so every teardown interleaving is covered and disposed:
      // Dispose either sees this stashed subscription, or this sees the latch
      // and frees the subscription it is holding.
      IDisposable subscription = DeviceEvents.SubscribeExtractionCompleted(OnExtractionCompleted);
      // Dispose ran during EnsureStartedAsync, so nothing will ever dispose this subscription
      // except this branch.
      if (_disposed)
      {
        subscription.Dispose();
        return;
      }
      _extractionSubscription = subscription;
    }
    catch
    {
      // Unreachable live source: Browse stays on the data it has — no retry loop and no banner.
    }
  }

  /// <summary>
  /// One extraction-completed event: route it through the coalescing refresh — but only if it names
  /// the CURRENT device (other devices' events drop).
  /// </summary>
  private void OnExtractionCompleted(string deviceUdid)
  {
    // Drops pushes once disposed and pushes for any device other than the active one; ordinal
    // comparison of Udids.
    if (_disposed || !string.Equals(deviceUdid, ActiveDeviceProvider.CurrentUdid, StringComparison.Ordinal)) return;
    // The handler runs off the component's dispatcher; InvokeAsync marshals the refresh request onto it.
    _ = InvokeAsync(() =>
      (_extractionRefresh ??= new CoalescingReloader(RefreshAfterExtractionAsync)).RequestAsync());
  }

  /// <summary>Converts messages into the bubble text authority while preserving message order.</summary>
  private static IReadOnlyList<Services.Redaction.RedactionMessageBody> ToRedactionBodies(
    IReadOnlyList<MessageDto> messages)
  {
    // One body per message in the same order, which the redacted-id resolver depends on for
    // display order.
    return [.. messages.Select(m => new Services.Redaction.RedactionMessageBody(
      m.MessageId,
      Services.MessageBodyText.Resolve(m),
      m.ReplyToContent))];
  }
}
