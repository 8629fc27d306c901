/*
 * Builds the Browse page's markup by hand with a RenderTreeBuilder instead of Razor markup.
 * BuildRenderTree lays out the shell: the navigation rail, a section host whose content follows
 * Navigator.Current, and one integrity report dialog. For the Messages section, BuildBrowseSection
 * adds the chat list, the thread column, the media viewer overlay and the export canvas. When a
 * chat is selected, the thread column nests a RedactionPanelHost whose ThreadContent fragment is
 * BuildThreadContent. Every value comes from Browse's fields and computed properties, and every
 * event callback leads back to Browse's own handlers, which change those fields and request a
 * re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using WeltaVio.App.Client.Components;
using WeltaVio.App.Client.Components.Chrome;
using WeltaVio.App.Client.Components.Diagnostics;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Components.Export;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Components.Redaction;
using WeltaVio.App.Client.Components.Sections;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Pages;

public partial class Browse
{
  /// <summary>The shell: navigation rail beside the section host, which renders the current section.</summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenElement(0, "div");
    // LayoutModeClass maps ViewportWidth through ResponsiveBreakpoints: OneLarge gives
    // "browse-one-large", TwoPane gives "browse-two-pane", and any other mode gives
    // "browse-one-small".
    builder.AddAttribute(1, "class", "shell " + LayoutModeClass);
    builder.AddAttribute(2, "data-testid", "shell");
    builder.OpenComponent<NavigationRail>(3);
    // OnExitRequested calls the parent's OnExit when one is bound; otherwise it asks
    // ShellExitNotifier to request the exit through JS.
    builder.AddComponentParameter(4, "OnExit", EventCallback.Factory.Create(this, OnExitRequested));
    builder.CloseComponent();

    builder.OpenElement(6, "div");
    builder.AddAttribute(7, "class", "section-host");
    builder.AddAttribute(8, "data-testid", "section-host");
    // Only Messages builds the browse section. When another section shows, ChatList, MessageThread
    // and the other browse components leave the tree, but the Browse fields that feed them stay,
    // so returning to Messages re-renders the same chat.
    switch (Navigator.Current)
    {
      case AppSection.Messages:
        BuildBrowseSection(builder);
        break;
      case AppSection.Devices:
        builder.OpenComponent<DevicesSection>(144);
        builder.CloseComponent();
        break;
      case AppSection.Settings:
        builder.OpenComponent<SettingsSection>(145);
        builder.CloseComponent();
        break;
      case AppSection.Support:
        builder.OpenComponent<SupportSection>(146);
        builder.CloseComponent();
        break;
    }
    builder.CloseElement();
    // Hosted once beside the section host, so the shell's Help → Integrity report shows over any section.
    builder.OpenComponent<IntegrityReportDialog>(147);
    builder.AddComponentParameter(148, "IsOpen", _integrityReport is not null);
    builder.AddComponentParameter(149, "Report", _integrityReport);
    builder.AddComponentParameter(150, "OnClosed", EventCallback.Factory.Create(this, () => _integrityReport = null));
    builder.CloseComponent();
    builder.CloseElement();
  }

  /// <summary>The browse section: chat list, thread, overlays and the export canvas.</summary>
  private void BuildBrowseSection(RenderTreeBuilder builder)
  {
    builder.OpenElement(9, "div");
    // Opening the export canvas adds "browse-covered" to the class, on top of the inert attribute
    // set on the chat and thread columns below.
    builder.AddAttribute(10, "class", "browse " + (_exportCanvasOpen ? "browse-covered" : string.Empty));
    builder.AddAttribute(11, "data-testid", "browse");

    builder.OpenElement(12, "aside");
    builder.AddAttribute(13, "class", "browse-chats");
    // InertWhenCanvasOpen is either true or null. Blazor leaves a null-valued attribute out
    // entirely, so the column is inert only while the canvas is open.
    builder.AddAttribute(14, "inert", InertWhenCanvasOpen);
    // This fires on every scroll event. OnChatListScrollAsync returns early unless more chat pages
    // can load and the JS probe of _chatScrollContainer reports the column at its bottom.
    builder.AddAttribute(15, "onscroll", EventCallback.Factory.Create<EventArgs>(this, OnChatListScrollAsync));
    // Captures the scrolling aside so OnChatListScrollAsync can pass it to the JS scroll-position
    // probe.
    builder.AddElementReferenceCapture(16, value => _chatScrollContainer = value);
    builder.OpenComponent<PanelErrorBoundary>(17);
    builder.AddComponentParameter(18, "PanelName", "Conversations");
    // The chat list sits inside an error boundary, so a fault in ChatList is contained by its
    // "Conversations" boundary.
    builder.AddAttribute(19, "ChildContent", (RenderFragment)(list =>
    {
      list.OpenComponent<ChatList>(20);
      list.AddComponentParameter(21, "Chats", _chats);
      list.AddComponentParameter(22, "IsLoading", _chatsLoading);
      list.AddComponentParameter(23, "SelectedChatId", _selectedChatId);
      list.AddComponentParameter(24, "ChatSelected", EventCallback.Factory.Create<ChatDto>(this, OnChatSelectedAsync));
      list.AddComponentParameter(25, "QueryStateChanged",
        EventCallback.Factory.Create<ChatListQueryState>(this, OnChatQueryStateChangedAsync));
      list.AddComponentParameter(26, "DeviceName", ActiveDeviceName);
      list.AddComponentParameter(27, "DormantCount", _dormantChatCount);
      list.AddComponentParameter(28, "EarliestDormantDate", _earliestDormantChatDate);
      list.AddComponentParameter(29, "Now", Now);
      list.CloseComponent();
    }));
    builder.CloseComponent();
    builder.CloseElement();

    builder.OpenElement(31, "section");
    builder.AddAttribute(32, "class", "browse-thread");
    builder.AddAttribute(33, "inert", InertWhenCanvasOpen);

    builder.OpenElement(34, "div");
    builder.AddAttribute(35, "class", "thread-header-slot");
    builder.AddAttribute(36, "data-testid", "thread-header-slot");
    builder.OpenComponent<ChatHeader>(37);
    // SelectedChat searches only the chat pages loaded so far. A chat opened from a search result
    // whose row is not loaded therefore gives the header, and the export canvas, a null chat.
    builder.AddComponentParameter(38, "Chat", SelectedChat);
    builder.AddComponentParameter(39, "Templates", PredefinedTemplates.All);
    builder.AddComponentParameter(40, "OnExport", EventCallback.Factory.Create(this, OnExportRequestedAsync));
    builder.AddComponentParameter(41, "OnTemplateSelected", EventCallback.Factory.Create<string>(this, OnExportTemplateSelected));
    builder.AddComponentParameter(42, "OnRedactionNavigate", EventCallback.Factory.Create<int>(this, OnRedactionNavigateAsync));
    builder.CloseComponent();
    builder.CloseElement();

    builder.OpenComponent<SearchBar>(44);
    builder.AddComponentParameter(45, "ChatId", _selectedChatId);
    // OnChatSelectedAsync increments SeedToken on every chat pick, even when the seed term is null
    // or repeats. Each pick therefore passes a new token value.
    builder.AddComponentParameter(46, "SeedTerm", _messageSearchSeed);
    builder.AddComponentParameter(47, "SeedToken", _messageSearchSeedToken);
    builder.AddComponentParameter(48, "ResultSelected",
      EventCallback.Factory.Create<SearchResultDto>(this, OnSearchResultSelectedAsync));
    builder.CloseComponent();

    // With no chat selected, only the static empty-state markup renders. No RedactionPanelHost or
    // MessageThread exists, so nothing loads or resolves redactions.
    if (_selectedChatId is null)
    {
      builder.OpenElement(49, "div");
      builder.AddAttribute(50, "class", "browse-thread-placeholder-host");
      builder.AddAttribute(51, "data-testid", "thread-placeholder");
      builder.OpenElement(52, "div");
      builder.AddAttribute(53, "class", "browse-empty-state");
      builder.AddAttribute(54, "data-testid", "browse-empty-state");
      builder.AddMarkupContent(55,
        "<svg class=\"browse-empty-state-glyph\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M21 11.5a8.38 8.38 0 0 1-.9 3.8 8.5 8.5 0 0 1-7.6 4.7 8.38 8.38 0 0 1-3.8-.9L3 21l1.9-5.7a8.38 8.38 0 0 1-.9-3.8 8.5 8.5 0 0 1 4.7-7.6 8.38 8.38 0 0 1 3.8-.9h.5a8.48 8.48 0 0 1 8 8v.5z\"></path></svg>");
      builder.AddMarkupContent(56, "<div class=\"browse-empty-state-title\">Select a conversation</div>");
      builder.AddMarkupContent(57, "<div class=\"browse-empty-state-subtitle\">to view messages</div>");
      builder.CloseElement();
      builder.CloseElement();
    }
    else
    {
      builder.OpenComponent<PanelErrorBoundary>(58);
      builder.AddComponentParameter(59, "PanelName", "Messages");
      builder.AddAttribute(60, "ChildContent", (RenderFragment)(panel =>
      {
        // The host receives the bubble bodies built by ToRedactionBodies. Its resolved map comes
        // back through OnRedactionsResolved into _redactions, which BuildThreadContent then passes
        // to the thread.
        panel.OpenComponent<RedactionPanelHost>(61);
        panel.AddComponentParameter(62, "ChatId", _selectedChatId);
        panel.AddComponentParameter(63, "Messages", _redactionBodies);
        panel.AddComponentParameter(64, "OnRedactionsResolved",
          EventCallback.Factory.Create<IReadOnlyDictionary<string, EffectiveRedactionSetDto>>(this, OnRedactionsResolved));
        // The thread itself renders inside the host's own render cycle through this fragment. It
        // still reads Browse's fields, so a Browse re-render refreshes it.
        panel.AddAttribute(65, "ThreadContent", (RenderFragment)BuildThreadContent);
        // The key embeds the chat id, so switching chats discards the old host and mounts a fresh
        // one instead of updating it in place.
        panel.SetKey(RedactionPanelHostKey);
        // Stored so that OnRedactionCreatedAsync can call RefreshAsync on the current host. The
        // capture is updated each time a new keyed host mounts.
        panel.AddComponentReferenceCapture(120, value => _redactionPanelHost = (RedactionPanelHost)value);
        panel.CloseComponent();
      }));
      builder.CloseComponent();
    }
    builder.CloseElement();

    builder.OpenComponent<ShellOverlayHost>(122);
    builder.AddComponentParameter(123, "BackdropTestId", "shell-overlay-backdrop");
    builder.AddComponentParameter(124, "IsMediaViewerOpen", _mediaViewerOpen);
    // The search drawer is never opened from here; only the media viewer uses this overlay host.
    builder.AddComponentParameter(125, "IsSearchDrawerOpen", false);
    // Dismissing the backdrop and closing the viewer both call CloseMediaViewer. It clears only
    // _mediaViewerOpen, so _mediaViewerAttachmentId keeps the last opened id.
    builder.AddComponentParameter(126, "OnMediaViewerDismissed", EventCallback.Factory.Create(this, CloseMediaViewer));
    builder.AddAttribute(127, "MediaViewer", (RenderFragment)(viewer =>
    {
      viewer.OpenComponent<MediaViewerOverlay>(128);
      viewer.AddComponentParameter(129, "Attachments", _attachments);
      viewer.AddComponentParameter(130, "OpenAttachmentId", _mediaViewerAttachmentId);
      viewer.AddComponentParameter(131, "OnClose", EventCallback.Factory.Create(this, CloseMediaViewer));
      viewer.CloseComponent();
    }));
    builder.CloseComponent();

    // The canvas host is always mounted; only IsOpen changes. OnExportRequestedAsync sets IsOpen
    // after resolving _exportViewId, and CloseExportCanvasAsync clears both.
    builder.OpenComponent<ExportCanvasHost>(133);
    builder.AddComponentParameter(134, "IsOpen", _exportCanvasOpen);
    builder.AddComponentParameter(135, "CanvasTestId", "export-canvas");
    builder.AddComponentParameter(136, "OnDismissed", EventCallback.Factory.Create(this, CloseExportCanvasAsync));
    builder.AddAttribute(137, "ChildContent", (RenderFragment)(canvas =>
    {
      canvas.OpenComponent<PrintShopSection>(138);
      // With no chat selected, the print section receives an empty chat id instead of null.
      canvas.AddComponentParameter(139, "ChatId", _selectedChatId ?? string.Empty);
      canvas.AddComponentParameter(140, "ChatName", SelectedChat?.DisplayName);
      canvas.AddComponentParameter(141, "LastMessageDate", SelectedChat?.LastMessageDate);
      canvas.AddComponentParameter(142, "ViewId", _exportViewId);
      canvas.AddComponentParameter(143, "OnCloseRequested", EventCallback.Factory.Create(this, CloseExportCanvasAsync));
      canvas.CloseComponent();
    }));
    builder.CloseComponent();

    builder.CloseElement();
  }

  /// <summary>The thread inside the redaction panel host: messages, selection redaction, and the info bar.</summary>
  private void BuildThreadContent(RenderTreeBuilder thread)
  {
    thread.OpenComponent<MessageThread>(66);
    thread.AddComponentParameter(67, "Messages", _messages);
    thread.AddComponentParameter(68, "ChatId", _selectedChatId);
    thread.AddComponentParameter(69, "Attachments", _attachments);
    // _threadLoadState moves from Loading to Loaded or Failed in OpenChatAsync, and OnRetry
    // re-runs that open for the same chat.
    thread.AddComponentParameter(70, "LoadState", _threadLoadState);
    thread.AddComponentParameter(71, "OnRetry", EventCallback.Factory.Create(this, RetryOpenChatAsync));
    thread.AddComponentParameter(72, "IsGroup", _selectedIsGroup);
    thread.AddComponentParameter(73, "Redactions", _redactions);
    thread.AddComponentParameter(74, "IsRedactionMasked", RedactionState.IsRedacted);
    thread.AddComponentParameter(75, "TimestampsVisible", TimestampsVisible);
    thread.AddComponentParameter(76, "TapbacksVisible", TapbacksVisible);
    thread.AddComponentParameter(77, "OnOpenMediaViewer", EventCallback.Factory.Create<string>(this, OpenMediaViewer));
    // Both flags come from ChatPaginationState, which the load-older, go-to and extraction-refresh
    // paths update under its BeginLoad/EndLoad gate.
    thread.AddComponentParameter(78, "HasMoreMessages", _pagination.HasMoreMessages);
    thread.AddComponentParameter(79, "IsAtEarliest", _pagination.IsAtEarliest);
    thread.AddComponentParameter(80, "OnLoadOlder", EventCallback.Factory.Create(this, OnLoadOlderMessagesAsync));
    // These handlers skip the update and the re-render when the reported position already matches
    // pagination's state.
    thread.AddComponentParameter(81, "OnAtBottomChanged", EventCallback.Factory.Create<bool>(this, OnThreadAtBottomChanged));
    thread.AddComponentParameter(82, "OnAtTopChanged", EventCallback.Factory.Create<bool>(this, OnThreadAtTopChanged));
    // Each token only ever increases; the go-to handlers bump it once per request, including when
    // no page needs loading.
    thread.AddComponentParameter(83, "ScrollToLatestToken", _scrollToLatestToken);
    thread.AddComponentParameter(84, "ScrollToEarliestToken", _scrollToEarliestToken);
    thread.AddComponentParameter(85, "Now", Now);
    thread.AddAttribute(86, "Overlay", (RenderFragment)(overlay =>
    {
      overlay.OpenComponent<ViewportDatePill>(87);
      // Always true, because this fragment is built only under a selected chat.
      overlay.AddComponentParameter(88, "HasChat", true);
      overlay.CloseComponent();
    }));
    thread.CloseComponent();

    thread.OpenComponent<SelectionRedactionHost>(90);
    thread.AddComponentParameter(91, "ChatId", _selectedChatId);
    thread.AddComponentParameter(92, "OnRedactionCreated", EventCallback.Factory.Create(this, OnRedactionCreatedAsync));
    // Keyed per chat for the same reason as the panel host: a chat switch starts a new selection
    // host, so no selection state carries over.
    thread.SetKey(SelectionRedactionHostKey);
    thread.CloseComponent();

    // The spacer's visibility and HiddenRunCount are parent parameters; Browse only passes them
    // through.
    if (ShowCollapsedRunSpacer)
    {
      thread.OpenComponent<CollapsedRunSpacer>(93);
      thread.AddComponentParameter(94, "HiddenRunCount", HiddenRunCount);
      thread.CloseComponent();
    }

    thread.OpenElement(95, "div");
    thread.AddAttribute(96, "class", "chat-info-bar");
    thread.AddAttribute(97, "data-testid", "chat-info-bar");

    thread.OpenComponent<SyncStatusBar>(98);
    thread.AddComponentParameter(99, "Status", SyncStatus);
    thread.AddComponentParameter(100, "LastSynced", LastSynced);
    thread.AddComponentParameter(101, "Now", Now);
    thread.CloseComponent();

    // FindStripVisible needs FindActive and no dismissal. OnFindDone records the dismissal, and
    // OnParametersSet clears it once FindActive goes false, so the next find shows the strip
    // again.
    if (FindStripVisible)
    {
      thread.OpenComponent<FindNavStrip>(102);
      thread.AddComponentParameter(103, "RuleName", FindRuleName);
      thread.AddComponentParameter(104, "CurrentMatch", FindCurrentMatch);
      thread.AddComponentParameter(105, "TotalMatches", FindTotalMatches);
      thread.AddComponentParameter(106, "OnDone", EventCallback.Factory.Create(this, OnFindDone));
      thread.CloseComponent();
    }

    // An empty spacer between the status and find items and the go-to buttons.
    thread.AddMarkupContent(107, "<div class=\"chat-info-bar-spacer\"></div>");

    // Hidden until the first page has loaded, and while the loaded window already reaches the
    // chat's earliest message.
    if (GoToEarliestVisible)
    {
      thread.OpenElement(108, "button");
      thread.AddAttribute(109, "type", "button");
      thread.AddAttribute(110, "class", "btn btn-secondary chat-go-to-earliest");
      thread.AddAttribute(111, "data-testid", "chat-go-to-earliest");
      thread.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGoToEarliestAsync));
      thread.AddContent(113, "Go to Earliest");
      thread.CloseElement();
    }

    // Shows when either the parent's IsViewingHistory parameter or pagination's own scroll state
    // says the thread is off its latest message.
    if (GoToLatestVisible)
    {
      thread.OpenElement(114, "button");
      thread.AddAttribute(115, "type", "button");
      thread.AddAttribute(116, "class", "btn btn-primary chat-go-to-latest");
      thread.AddAttribute(117, "data-testid", "chat-go-to-latest");
      thread.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnGoToLatestAsync));
      thread.AddContent(119, "Go to Latest");
      thread.CloseElement();
    }

    thread.CloseElement();
  }
}
