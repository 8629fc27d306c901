using System.Net.Http;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

using WeltaVio.App.Client.Components;
using WeltaVio.App.Client.Components.Chrome;
using WeltaVio.App.Client.Components.Diagnostics;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Components.Redaction;
using WeltaVio.App.Client.Components.Sections;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.App.Client.Shell;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Core.Models.Export;
using WeltaVio.Devices.Contracts.Models.Dtos;

using ChatListPageCursor = WeltaVio.App.Client.Services.ChatListPageCursor;
using SearchScope = WeltaVio.Core.IPC.Messages.Requests.SearchScope;
using IExportRequestState = WeltaVio.App.Client.Services.IExportRequestState;

namespace WeltaVio.App.Client.Pages;

/// <summary>
/// The Browse section: the master-detail browse — a searchable chat list beside the message thread,
/// with the shell-wide chrome (left <see cref="NavigationRail"/>).
/// </summary>
/// <remarks>
/// <para>The chat list is searchable with a sort, the Deleted toggle, load-more on scroll, and the dormant-chat
/// footer, all driving <c>WebServiceClient.GetChatsAsync</c>. The thread is the paged <see cref="MessageThread"/>
/// fed by <c>GetMessagesAsync</c> + <c>GetAttachmentsForChatAsync</c>.</para>
/// <para>A chat picked from a message search seeds that chat's thread-level <see cref="SearchBar"/> with the term
/// and a fresh token.</para>
/// <para>The open thread's redactions are resolved into <see cref="_redactions"/> by the <see cref="RedactionPanelHost"/>.</para>
/// <para>While Browse is mounted it subscribes to <see cref="IDeviceEventSource.SubscribeExtractionCompleted"/>; an
/// Extraction-Completed push for the CURRENT device refreshes the chat list and the selected thread's newest page
/// through a coalescing reloader. Other-device events drop.</para>
/// <para>Capture readiness: loads run inside <see cref="WithCaptureSettleAsync"/>, and the ready signal is raised
/// after a render once the declared loads have settled.</para>
/// </remarks>
[Route("/")]
public partial class Browse : ComponentBase, IDisposable
{
  /// <summary>True when a capture-ready signal is owed after the next render.</summary>
  private bool _owesReadySignal;

  /// <summary>The active transient chat-header action state.</summary>
  private IChatHeaderState? _headerState;

  /// <summary>Pane toggle visibility (Tapbacks).</summary>
  private PaneToggleVisibility? _paneToggles;

  /// <summary>Keeps the cached Pro/isPro value fresh with the account tier.</summary>
  private LicenseRefreshConnector? _licenseRefresh;

  /// <summary>
  /// The viewport width used to resolve the responsive layout mode.
  /// </summary>
  [Parameter]
  public int ViewportWidth { get; set; } = 1200;

  /// <summary>
  /// Whether the Info panel's read-only history banner is showing — the Go-to-Latest action is live.
  /// </summary>
  [Parameter]
  public bool IsViewingHistory { get; set; }

  /// <summary>Whether hidden-run collapse has any hidden rows to describe.</summary>
  [Parameter]
  public bool ShowCollapsedRunSpacer { get; set; }

  /// <summary>Number of hidden rows represented by the collapsed run spacer.</summary>
  [Parameter]
  public int HiddenRunCount { get; set; }

  /// <summary>Whether the find-navigation strip is active for the current thread chrome.</summary>
  [Parameter]
  public bool FindActive { get; set; }

  /// <summary>Parent-selected rule for the find-navigation strip title.</summary>
  [Parameter]
  public string FindRuleName { get; set; } = string.Empty;

  /// <summary>Current find-result ordinal displayed in the strip.</summary>
  [Parameter]
  public int FindCurrentMatch { get; set; }

  /// <summary>Total find-result count displayed in the strip.</summary>
  [Parameter]
  public int FindTotalMatches { get; set; }

  /// <summary>Sync status displayed by the always-on sync strip.</summary>
  [Parameter]
  public WeltaVio.App.Client.Components.Chrome.SyncStatusBar.SyncStatusKind SyncStatus { get; set; }

  /// <summary>Timestamp shown when <see cref="SyncStatus"/> is Synced.</summary>
  [Parameter]
  public DateTime? LastSynced { get; set; }

  /// <summary>Optional clock anchor forwarded to the shell chrome for deterministic captures.</summary>
  [Parameter]
  public DateTime? Now { get; set; }

  /// <summary>Leave-shell request from the rail's Exit control (Close the app).</summary>
  [Parameter]
  public EventCallback OnExit { get; set; }

  /// <summary>The shared redaction presentation state (masked or not).</summary>
  [Inject]
  private WeltaVio.App.Client.Services.Redaction.IChatRedactionState RedactionState { get; set; } = default!;

  [Inject]
  private ILogger<Browse> Logger { get; set; } = default!;

  /// <summary>Resolves optional app-service collaborators without widening this component's contract.</summary>
  [Inject]
  private IServiceProvider ServiceProvider { get; set; } = default!;

  [Inject]
  private IJSRuntime Js { get; set; } = default!;

  /// <summary>The paid entitlement authority, refreshed on the first load.</summary>
  [Inject]
  private WeltaVio.App.Client.Services.Entitlement.IEntitlementService Entitlements { get; set; } = default!;

  /// <summary>Declares when this window's scheduled first-load contribution is complete for capture.</summary>
  [Inject]
  private ICaptureReadinessSignal CaptureReadiness { get; set; } = default!;

  /// <summary>Live device-lifecycle events source — the running host's <c>Extraction-Completed</c> push is the
  /// precise "the store moved on this device" moment to refresh.</summary>
  [Inject]
  private IDeviceEventSource DeviceEvents { get; set; } = default!;

  /// <summary>
  /// Device discovery, injectable: the device-name lookup below reads the devices the Host knows through
  /// the injected client.
  /// </summary>
  [Inject]
  private IDeviceClient DeviceClient { get; set; } = default!;

  /// <summary>The shell's section navigator; its current section decides what the section host renders.</summary>
  [Inject]
  private ISectionNavigator Navigator { get; set; } = default!;

  /// <summary>
  /// This client's single envelope-facing representation: chats, messages, and
  /// attachments all resolve through <see cref="WebServiceClient"/>.
  /// </summary>
  [Inject]
  private WebServiceClient ServiceClient { get; set; } = default!;

  /// <summary>The shell's inbound commands: its Help → Integrity report opens the report over any section.</summary>
  [Inject]
  private ShellCommandReceiver ShellCommands { get; set; } = default!;

  /// <summary>The active device selection.</summary>
  [Inject]
  private IActiveDeviceProvider ActiveDeviceProvider { get; set; } = default!;

  /// <summary>The service's settings: the saved device selection, read at start.</summary>
  [Inject]
  private ISettingsClient Settings { get; set; } = default!;

  /// <summary>Resolved owner-label lookup over the devices the Host knows:
  /// keyed by Udid to its human <c>DeviceName</c>, so the chat list can name the active device.</summary>
  private IReadOnlyDictionary<string, string> _deviceNamesByUdid
    = new Dictionary<string, string>(StringComparer.Ordinal);

  private IReadOnlyList<ChatDto> _chats = [];

  /// <summary>
  /// Whether the chat-list load is in flight — the placeholder reads “Loading…”; thereafter an empty
  /// result is “no chats”. Starts <see langword="true"/>: the component opens with the load, so the
  /// markup before it resolves reads as loading, not as an empty library.
  /// </summary>
  private bool _chatsLoading = true;

  /// <summary>Accumulated chat-list pages, cursor, and load gate.</summary>
  private readonly ChatListPaginationState _chatPaging = new();

  /// <summary>The chat list's current search/sort/filter query.</summary>
  private ChatListQueryState _chatQuery;

  /// <summary>Number of dormant chats reported by the last chat-list load (footer).</summary>
  private int _dormantChatCount;

  /// <summary>Earliest date among the dormant chats reported by the last chat-list load.</summary>
  private DateTime? _earliestDormantChatDate;

  private IReadOnlyList<MessageDto> _messages = [];
  private IReadOnlyList<AttachmentInfo> _attachments = [];

  /// <summary>Visible bubble body text for the open chat's loaded rows.</summary>
  private IReadOnlyList<RedactionMessageBody> _redactionBodies = [];

  /// <summary>The open chat's resolved redaction spans, keyed by MessageID: produced by the
  /// <see cref="RedactionPanelHost"/> and handed down into the thread.</summary>
  private IReadOnlyDictionary<string, EffectiveRedactionSetDto> _redactions
    = new Dictionary<string, EffectiveRedactionSetDto>(StringComparer.Ordinal);

  /// <summary>The open chat's redacted message ids in display order; driven by
  /// <see cref="_redactions"/> via the pure resolver in <see cref="OnRedactionsResolved"/>.</summary>
  private IReadOnlyList<string> _redactedMessageIds = [];

  /// <summary>The open message-media viewer's attachment; empty while closed.</summary>
  private string _mediaViewerAttachmentId = string.Empty;

  /// <summary>
  /// The open message-media viewer's presentation state.
  /// </summary>
  private bool _mediaViewerOpen;

  /// <summary>Whether the user dismissed the find-navigation strip while the find search stays active.</summary>
  private bool _findDismissed;

  /// <summary>
  /// Thread pagination state (page cursor and load-older gate) and the thread's reported scroll position.
  /// See <see cref="ChatPaginationState"/>.
  /// </summary>
  private readonly ChatPaginationState _pagination = new();

  /// <summary>Bumped to ask the thread to scroll to its latest message.</summary>
  private int _scrollToLatestToken;

  /// <summary>Bumped to ask the thread to scroll to its earliest message.</summary>
  private int _scrollToEarliestToken;

  /// <summary>
  /// The thread search scope's pending seed: set when the user picks a chat from a message search —
  /// the term is the thread search's anchor. Null otherwise.
  /// </summary>
  private string? _messageSearchSeed;

  /// <summary>Monotonic token stamped on each new message-search seed (see <see cref="_messageSearchSeed"/>).</summary>
  private int _messageSearchSeedToken;

  /// <summary>
  /// Monotonic chat-list load generation. Every chat-list load advances it before writing state, so a
  /// superseded response cannot replace the current chats, rows, bubble text, or redaction projection.
  /// </summary>
  private int _chatLoadGeneration;

  /// <summary>The chat-list column's scroll container (bottom probe).</summary>
  private ElementReference _chatScrollContainer;

  /// <summary>The current thread's load-card state.</summary>
  private ThreadLoadState _threadLoadState = ThreadLoadState.NotLoaded;

  private string? _selectedChatId;
  private bool _selectedIsGroup;

  /// <summary>The open thread's redaction host: exposes a refresh that re-resolves <see cref="_redactions"/>.</summary>
  private RedactionPanelHost? _redactionPanelHost;

  /// <summary>The cue strip's active redacted-message ordinal; reset when the span set changes so
  /// navigation restarts at the first item.</summary>
  private int _hiddenItemCursor;

  /// <summary>True while the export canvas shows; the normal Browse surface stays rendered but inert.</summary>
  private bool _exportCanvasOpen;

  /// <summary>The open canvas's pinned redaction view (<c>ViewID</c>), resolved by
  /// <c>ResolveExportViewIdAsync</c>; null falls back to the device-wide active view, and is null while
  /// the canvas is closed.</summary>
  private string? _exportViewId;

  /// <summary>The selected export template ID.</summary>
  private string? _selectedExportTemplateId;

  /// <summary>The active device's report that the shell's Help → Integrity report dialog shows; null while it is closed.</summary>
  private IntegrityReport? _integrityReport;

  /// <summary>The active per-device extraction-completed bridge subscription; disposed with the component.</summary>
  private IDisposable? _extractionSubscription;

  /// <summary>Latch set by <see cref="Dispose"/>: a connect task still awaiting
  /// <c>DeviceEvents</c> start when the component unmounts must not stash its subscription into a
  /// disposed component — the task disposes it instead.</summary>
  private bool _disposed;

  /// <summary>
  /// Coalescer for the device refresh pushes: at most one reload in flight plus one pending re-run, so a
  /// push burst can never overlap two reloads or drop an update.</summary>
  private CoalescingReloader? _extractionRefresh;

  /// <summary>The active device's human name, when the Host knows it.</summary>
  private string? ActiveDeviceName =>
    ActiveDeviceProvider.CurrentUdid is { Length: > 0 } udid && _deviceNamesByUdid.TryGetValue(udid, out var name)
      ? name
      : null;

  /// <summary>The shell's responsive layout class for the current viewport width.</summary>
  private string LayoutModeClass => ResponsiveBreakpoints.Resolve(ViewportWidth) switch
  {
    ResponsiveLayoutMode.OneLarge => "browse-one-large",
    ResponsiveLayoutMode.TwoPane => "browse-two-pane",
    _ => "browse-one-small",
  };

  /// <summary>Whether message timestamps show (header Info options).</summary>
  private bool TimestampsVisible => _headerState?.TimestampsVisible ?? true;

  /// <summary>Whether tapbacks show (pane toggles).</summary>
  private bool TapbacksVisible => _paneToggles?.ShowTapbacks ?? true;

  /// <summary>
  /// Hooks every event that only needs the injected services; the matching unhooks live in Dispose,
  /// so any handler added here needs one there too.
  /// </summary>
  protected override void OnInitialized()
  {
    Navigator.SectionChanged += OnSectionChanged;
    ShellCommands.IntegrityReportRequested += OpenIntegrityReportAsync;
    CaptureReadiness.Settled += OnCaptureLoadsSettled;
    RedactionState.Changed += OnRedactionStateChanged;
    // The header state is optional: when no IChatHeaderState is registered, TimestampsVisible
    // falls back to true and no Changed handler is attached.
    _headerState = ServiceProvider.GetService(typeof(IChatHeaderState)) as IChatHeaderState;
    if (_headerState is not null) _headerState.Changed += OnHeaderStateChanged;
  }

  /// <summary>
  /// Order matters: entitlements then the first chat page run inside capture scopes so the ready
  /// signal waits for both; the device names, live refresh and license refresh are not part of the
  /// capture contract and are fire-and-forget or unscoped.
  /// </summary>
  protected override async Task OnInitializedAsync()
  {
    _paneToggles = new PaneToggleVisibility(ServiceProvider, () => InvokeAsync(StateHasChanged));
    await _paneToggles.StartAsync();
    await WithCaptureSettleAsync(() => Entitlements.RefreshAsync());
    // The device names load first, as they make a device active when none is; the change handler
    // is hooked after, so the first chat page below is loaded once.
    await LoadDeviceNamesAsync();
    ActiveDeviceProvider.ActiveDeviceChanged += OnActiveDeviceChanged;
    await WithCaptureSettleAsync(LoadChatsAsync);
    // Not awaited: starting the device event source must not hold the first render, and a failure
    // is swallowed inside the method.
    _ = ConnectExtractionRefreshAsync();
    _licenseRefresh = new LicenseRefreshConnector(ServiceProvider);
    _ = _licenseRefresh.StartAsync();
  }

  protected override void OnParametersSet()
  {
    // A new find session shows the strip again even if the reader dismissed the previous one.
    if (!FindActive)
      _findDismissed = false;
  }

  protected override async Task OnAfterRenderAsync(bool firstRender)
  {
    // The ready signal needs three things at once: every declared load settled, the entitlement
    // snapshot loaded, and a signal owed (or the very first render). Without the owed latch it
    // would fire on every render.
    if (CaptureReadiness.IsSettled && Entitlements.SnapshotLoaded && (_owesReadySignal || firstRender))
    {
      // Cleared before the await so a render landing during SignalReadyAsync cannot signal a
      // second time.
      _owesReadySignal = false;
      await CaptureReadiness.SignalReadyAsync().ConfigureAwait(false);
    }
  }

  /// <summary>Runs one load inside a capture-readiness scope; the ready signal is owed once it ends.</summary>
  private async Task WithCaptureSettleAsync(Func<Task> load)
  {
    // Clearing first stops a render during this load from signalling readiness for the previous
    // load.
    _owesReadySignal = false;
    using IDisposable scope = CaptureReadiness.BeginLoad();
    // The reset happens inside the load scope, so readiness cannot settle between the reset and
    // the load starting.
    await CaptureReadiness.ResetAsync().ConfigureAwait(false);
    try
    {
      await load().ConfigureAwait(false);
    }
    finally
    {
      // Set in finally so a throwing load still owes a signal; otherwise capture would wait
      // forever for a render that never signals.
      _owesReadySignal = true;
    }
  }

  private void OnCaptureLoadsSettled()
  {
    // Settled can be raised off the renderer's dispatcher; InvokeAsync marshals the flag write and
    // the render onto it.
    _ = InvokeAsync(() =>
    {
      _owesReadySignal = true;
      StateHasChanged();
    });
  }

  private void OnSectionChanged(AppSection section)
  {
    // A section switch renders a different surface, so readiness is reset and owed again for what
    // the new section shows.
    _ = InvokeAsync(async () =>
    {
      await CaptureReadiness.ResetAsync().ConfigureAwait(false);
      _owesReadySignal = true;
      StateHasChanged();
    });
  }

  private void OnRedactionStateChanged()
  {
    _ = InvokeAsync(StateHasChanged);
  }

  private void OnHeaderStateChanged()
  {
    _ = InvokeAsync(StateHasChanged);
  }

  /// <summary>Loads the Udid→name lookup of the devices the Host knows; failure leaves it as it was. With no
  /// device active, the one the settings saved becomes active, else the first in roster order (as the device
  /// grid does).</summary>
  private async Task LoadDeviceNamesAsync()
  {
    try
    {
      IReadOnlyList<DeviceInfo> devices = await DeviceClient.ListDevicesAsync(CancellationToken.None);
      // Devices without a Udid or a readable name are skipped; duplicate Udids keep the first
      // name, so ToDictionary never throws on a repeat key.
      _deviceNamesByUdid = devices
        .Where(d => !string.IsNullOrEmpty(d.Udid) && !string.IsNullOrWhiteSpace(d.DeviceName))
        .GroupBy(d => d.Udid, StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.First().DeviceName, StringComparer.Ordinal);
      if (ActiveDeviceProvider.CurrentUdid is null)
      {
        string? saved = (await Settings.GetSettingsAsync())?.WebSessionSelectedDeviceUdid;
        string? udid = string.IsNullOrEmpty(saved) ? devices.FirstOrDefault()?.Udid : saved;
        if (!string.IsNullOrEmpty(udid)) ActiveDeviceProvider.SetActiveDevice(udid);
      }
      // Called outside InvokeAsync; this runs on the component's own lifecycle path, so it is on
      // the dispatcher already.
      StateHasChanged();
    }
    catch
    {
      // The device name is optional chrome; the chat list renders without it.
    }
  }

  /// <summary>
  /// Loads the first chat-list page for the current query, replacing the accumulated pages.
  /// </summary>
  private async Task LoadChatsAsync()
  {
    // Query and device are captured before the await so the response is applied for what was
    // asked, not for state that changed while it was in flight.
    ChatListQueryState query = _chatQuery;
    // Advancing the generation also invalidates every thread load in flight, because those compare
    // against this same counter.
    int generation = ++_chatLoadGeneration;
    string? loadedUdid = ActiveDeviceProvider.CurrentUdid;
    // The list is cleared and marked loading before the request, so the old device's or old
    // query's rows never show under the new query.
    _chats = [];
    _chatsLoading = loadedUdid is not null;
    _chatPaging.Reset();
    StateHasChanged();
    // Chats are asked for only once a device is active: the service has no default device.
    if (loadedUdid is null)
      return;

    GetChatsResponse response;
    try
    {
      // Always the first 200 rows with no cursor; later pages go through LoadMoreChatsAsync.
      response = await ServiceClient.GetChatsAsync(0, 200, query.SearchText, query.SearchScope, query.SortBy,
        query.IncludeUnknown, query.ShowDeleted, null, null, null, false);
    }
    catch
    {
      // Only the current load may clear the loading flag; a superseded failure must not hide the
      // spinner of the load that replaced it.
      if (generation == _chatLoadGeneration)
        _chatsLoading = false;
      // Rethrown so the caller and the capture scope see the failure; the finally in
      // WithCaptureSettleAsync still owes the ready signal.
      throw;
    }

    // A newer load started while this one waited; its response owns the list.
    if (generation != _chatLoadGeneration)
      return;

    _chatsLoading = false;
    _chatPaging.AppendPage(response.Chats, response.HasMore, query.SortBy);
    _chats = _chatPaging.Chats.ToList();
    _dormantChatCount = response.DormantCount;
    _earliestDormantChatDate = response.EarliestDormantDate;
    // Marks the device as applied only after its list is in place, for the Udid captured when the
    // load began.
    ActiveDeviceProvider.MarkApplied(loadedUdid);
  }

  /// <summary>Chat-list scroll: loads the next page once the column reaches its bottom.</summary>
  private async Task OnChatListScrollAsync()
  {
    // Checked before the JS round trip so scrolling a fully loaded list costs nothing.
    if (!_chatPaging.CanLoadMore) return;

    MessageThread.ScrollPosition? position;
    try
    {
      position = await Js.InvokeAsync<MessageThread.ScrollPosition>("weltavioReadScrollPosition", _chatScrollContainer);
    }
    catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
    {
      // The scroll probe can fail while the element or circuit is going away; a missed probe only
      // delays the next page until the next scroll.
      return;
    }

    if (position is null || !position.AtBottom) return;
    await LoadMoreChatsAsync();
  }

  /// <summary>Appends the next chat-list page after the current cursor.</summary>
  private async Task LoadMoreChatsAsync()
  {
    // No cursor means nothing is loaded to continue from.
    if (_chatPaging.BuildCursor() is not ChatListPageCursor cursor) return;
    // BeginLoad admits one page load at a time; scroll events arrive in bursts.
    if (!_chatPaging.BeginLoad()) return;

    ChatListQueryState query = _chatQuery;
    // Not advanced: a page append belongs to the current list, and a full reload in between makes
    // it stale.
    int generation = _chatLoadGeneration;
    try
    {
      GetChatsResponse response = await ServiceClient.GetChatsAsync(0, 200, query.SearchText, query.SearchScope,
        query.SortBy, query.IncludeUnknown, query.ShowDeleted, cursor.BeforeDate, cursor.AfterChatId,
        cursor.AfterName, false);
      // A reload that started mid-request has replaced the pages, so this page would append after
      // the wrong cursor.
      if (generation != _chatLoadGeneration) return;

      _chatPaging.AppendPage(response.Chats, response.HasMore, query.SortBy);
      _chats = _chatPaging.Chats.ToList();
      StateHasChanged();
    }
    finally
    {
      // The gate is released even when the request throws, or load-more would stay locked for
      // good.
      _chatPaging.EndLoad();
    }
  }

  /// <summary>The chat list's query changed: reloads the list, and re-opens the selected chat when the
  /// Deleted toggle flipped.</summary>
  private async Task OnChatQueryStateChangedAsync(ChatListQueryState state)
  {
    // Compared before the query is replaced, because afterwards the old value is gone.
    bool showDeletedChanged = state.ShowDeleted != _chatQuery.ShowDeleted;
    _chatQuery = state;
    await WithCaptureSettleAsync(LoadChatsAsync);
    // Deleted rows change what the thread shows, so the open chat is reloaded with the new flag;
    // other query changes leave the thread as it is.
    if (showDeletedChanged && _selectedChatId is string chatId)
    {
      await OpenChatAsync(chatId, _selectedIsGroup);
    }
  }

  /// <summary>
  /// Clears the resolved redaction projection because its chat is no longer current. It fails closed
  /// rather than leaking the previous chat's reveal state while its replacement is loading.
  /// </summary>
  private void ClearResolvedRedactions()
  {
    // A fresh empty map rather than clearing the old one, since that instance may still be held by
    // the thread.
    _redactions = new Dictionary<string, EffectiveRedactionSetDto>(StringComparer.Ordinal);
    _redactedMessageIds = [];
    _hiddenItemCursor = 0;
  }

  /// <summary>The open thread's resolved redactions — stores them and recomputes the redacted message ids
  /// in display order.</summary>
  private void OnRedactionsResolved(IReadOnlyDictionary<string, EffectiveRedactionSetDto> redactions)
  {
    _redactions = redactions;
    // Ids come back in display order from the current bubble bodies, so the cue strip walks them
    // top to bottom.
    _redactedMessageIds
      = WeltaVio.App.Client.Services.Redaction.RedactionSpanResolver
      .RedactedMessageIds(redactions, _redactionBodies);
    // The span set can shrink; a cursor past the end is restarted at the first item instead of
    // indexing out of range.
    if (_hiddenItemCursor >= _redactedMessageIds.Count)
      _hiddenItemCursor = 0;
    StateHasChanged();
  }

  /// <summary>Unmount hook: unhooks every event and unsubscribes the per-device extraction-completed bridge
  /// — no live refresh push outlives the Browse page. Also latches <see cref="_disposed"/> so a connect task
  /// still starting services can't stash a late subscription into this dead component.</summary>
  public void Dispose()
  {
    _paneToggles?.Dispose();
    _licenseRefresh?.Dispose();
    Navigator.SectionChanged -= OnSectionChanged;
    ShellCommands.IntegrityReportRequested -= OpenIntegrityReportAsync;
    CaptureReadiness.Settled -= OnCaptureLoadsSettled;
    ActiveDeviceProvider.ActiveDeviceChanged -= OnActiveDeviceChanged;
    RedactionState.Changed -= OnRedactionStateChanged;
    if (_headerState is not null) _headerState.Changed -= OnHeaderStateChanged;
    // Latched before the subscription is disposed so a connect task finishing concurrently sees it
    // and frees its own subscription.
    _disposed = true;
    _extractionSubscription?.Dispose();
  }

  /// <summary>
  /// The thread's RedactionPanelHost is keyed to the open chat, so a chat switch remounts a
  /// fresh host rather than reusing one instance across chats with the old chat's state.
  /// </summary>
  private object? RedactionPanelHostKey => _selectedChatId is null ? null : $"redaction-panel:{_selectedChatId}";

  /// <summary>
  /// The range-selection creator is keyed to the open chat: a chat switch disposes the old instance, so its
  /// state resets rather than carrying the old chat's selection flags.
  /// </summary>
  private object? SelectionRedactionHostKey => _selectedChatId is null ? null : $"selection-redaction:{_selectedChatId}";

  /// <summary>
  /// The shell's Help → Integrity report: shows the active device's report, the one the Devices section reads.
  /// With no active device nothing opens.
  /// </summary>
  private Task OpenIntegrityReportAsync() => InvokeAsync(async () =>
  {
    if (ActiveDeviceProvider.CurrentUdid is not { Length: > 0 } udid)
      return;
    _integrityReport = await DeviceClient.GetIntegrityReportAsync(udid, CancellationToken.None);
    StateHasChanged();
  });

  /// <summary>
  /// A range redaction landed: the panel host re-resolves the open chat's redactions.
  /// </summary>
  private async Task OnRedactionCreatedAsync()
  {
    if (_redactionPanelHost is not null) await _redactionPanelHost.RefreshAsync();
  }


  /// <summary>
  /// Header "Export" pressed: records the active chat's defaults in the device-wide
  /// request contract and opens the mounted export canvas. The surrounding Browse surface stays
  /// rendered but inert.
  /// </summary>
  private async Task OnExportRequestedAsync()
  {
    // Captured so the chat used for the view lookup is the one the request was recorded for, even
    // if the selection changes during the await.
    var chatId = _selectedChatId;
    if (chatId is null) return;
    if (ServiceProvider.GetService(typeof(IExportRequestState)) is IExportRequestState requestState)
    {
      requestState.Request(chatId, EffectiveExportTemplateId, SelectedChat?.LastMessageDate);
    }
    // The canvas opens only after the view resolves, so it never renders with a view id from
    // another chat.
    await WithCaptureSettleAsync(async () => { _exportViewId = await ResolveExportViewIdAsync(chatId); _exportCanvasOpen = true; });
  }

  /// <summary>Asks the remote server to pin the open chat's most-recently-used redaction view for the
  /// export, minting its default view when the chat has none yet. Failure (or no live
  /// client) falls back to the device-wide active view.</summary>
  private async Task<string?> ResolveExportViewIdAsync(string chatId)
  {
    if (ServiceProvider.GetService(typeof(IRedactionClient)) is not IRedactionClient client) return null;
    try
    {
      RedactionViewDto? view = await client.GetMostRecentlyUsedViewAsync(chatId);
      // Falls back to minting the chat's default view when nothing has been used yet.
      view ??= await client.EnsureDefaultViewAsync(chatId);
      return view?.ViewId;
    }
    catch (Exception ex)
    {
      // The message says exporting unredacted, but null falls back to the device-wide active view
      // as the summary states.
      Logger.LogWarning(ex, "Could not resolve a redaction view for chat {ChatId}; exporting unredacted.", chatId);
      return null;
    }
  }

  /// <summary>Closes the mounted export canvas and restores the Browse surface in place.</summary>
  private async Task CloseExportCanvasAsync()
  {
    // Reset before the focus call, so the surface is restored even when focus restoration throws.
    _exportCanvasOpen = false;
    _exportViewId = null;
    ClearPendingExportRequest();
    try
    {
      await Js.InvokeVoidAsync("weltavioFocus.byTestId", "chat-toolbar-export");
    }
    catch (Exception)
    {
      // Focus restoration is best-effort; a router navigation may already have disposed this component.
    }
  }

  /// <summary>Keeps the canvas visible while every Browse command/focus target is inert.</summary>
  private bool? InertWhenCanvasOpen => _exportCanvasOpen ? true : null;

  /// <summary>Clears the pending export request.</summary>
  private void ClearPendingExportRequest()
  {
    if (ServiceProvider.GetService(typeof(IExportRequestState)) is IExportRequestState requestState)
    {
      requestState.Clear();
    }
  }

  /// <summary>Applies an export-template selection.</summary>
  private void OnExportTemplateSelected(string templateId)
  {
    _selectedExportTemplateId = templateId;
  }

  /// <summary>The effective selected template (falls back to the header's template, then the first built-in
  /// template until the user chooses one).</summary>
  private string? EffectiveExportTemplateId
  {
    get
    {
      string? headerTemplateId = ServiceProvider.GetService(typeof(IChatHeaderState)) is IChatHeaderState headerState
        ? headerState.SelectedTemplateId
        : null;
      // A direct export can start before the header owns a different template.
      return _selectedExportTemplateId
        ?? headerTemplateId
        ?? (WeltaVio.Core.Models.Export.PredefinedTemplates.All is { Count: > 0 } t ? t[0].Id.ToString() : null);
    }
  }

  /// <summary>
  /// Steps the cue strip's cursor through this chat's redacted messages: wrapping modular navigation over
  /// <see cref="_redactedMessageIds"/>, scrolling the bubble into view via the thread's script helper.
  /// </summary>
  private async Task OnRedactionNavigateAsync(int step)
  {
    int itemCount = _redactedMessageIds.Count;
    if (itemCount == 0) { _hiddenItemCursor = 0; return; }
    // Double modulo keeps the result non-negative: with 3 items, cursor 0 and step -1 gives ((-1 %
    // 3) + 3) % 3 = 2, wrapping to the last item.
    int next = ((_hiddenItemCursor + step) % itemCount + itemCount) % itemCount;
    string messageId = _redactedMessageIds[next];
    try
    {
      if (!await Js.InvokeAsync<bool>("weltavioScrollToMessage", messageId))
      {
        // The target bubble isn't mounted, so the scroll call can't reach it and the cursor must NOT
        // advance: the strip would otherwise move while the frame sits still.
        Logger.LogDebug("Redaction navigation could not scroll to message {MessageId}; cursor left at {Cursor}.",
          messageId, _hiddenItemCursor);
        return;
      }
      _hiddenItemCursor = next;
    }
    catch (JSException)
    {
      // Without the script helper the cursor still describes the intended target.
      _hiddenItemCursor = next;
    }
  }

  /// <summary>The Find-navigation strip is present only while find is active and the reader has not
  /// dismissed it.</summary>
  private bool FindStripVisible => FindActive && !_findDismissed;

  /// <summary>
  /// Whether the Go-to-Latest pill shows: the Info panel's history banner is up OR the
  /// thread has panned off the latest message.
  /// </summary>
  private bool GoToLatestVisible => IsViewingHistory || _pagination.IsViewingHistory;

  /// <summary>
  /// Whether the Go-to-Earliest pill shows (counterpart of <see cref="GoToLatestVisible"/>): after the first
  /// page has loaded and while the thread is not at its earliest message.
  /// </summary>
  private bool GoToEarliestVisible => _pagination.HasLoaded && !_pagination.IsAtEarliest;

  /// <summary>The selected chat's render-ready DTO (drives the thread's title + kind).</summary>
  private ChatDto? SelectedChat =>
    _selectedChatId is null
      ? null
      : _chats.FirstOrDefault(c => string.Equals(c.ChatId, _selectedChatId, StringComparison.Ordinal));
}
