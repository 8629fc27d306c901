using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Banners;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Rendering;
using System.Linq;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// The chat pane's message list — a <see cref="Virtualize{TItem}"/>-windowed
/// scroller behind every message bubble. <para>
/// The parent owns the data: it pages messages in, holds the
/// attachments, and passes them down. This component adds
/// scroll behavior — re-anchor to the newest message on load and whenever
/// the count grows, and load older messages at the top — plus the image
/// attachments that belong to each message.
/// </para>
/// </summary>
public class MessageThread : ComponentBase, IDisposable, IHandleEvent
{
    private bool _entitlementRegistered;
    private ElementReference _anchor;
    private ElementReference _scrollContainer;
    private string? _latestInboundId;
    private int _lastScrollToken;
    private int _lastScrollToEarliestToken;
    private bool? _lastReportedAtBottom;
    private bool? _lastReportedAtTop;
    private double? _pendingRestoreFromBottom;

    internal const int MaxScrollAttempts = 3;
    private const int ScrollRetryDelayMs = 16;
    internal const int LandingViewportMessageCount = 20;
    internal const int ThreadOverscanCount = 6;

    private IChatHeaderState? _headerState;
    private IImageScaleService? _imageScale;

    private ILookup<string, AttachmentInfo> _imagesByMessage = Empty();
    private ILookup<string, AttachmentInfo> _attachmentsByMessage = Empty();
    private HashSet<string> _landingViewportIds = new(StringComparer.Ordinal);
    private int _lastCount = -1;
    private int _armedAtCount = -1;
    private List<MessageThreadItem> _items = new();

    private static readonly string[] ImageMimePrefixes = ["image/"];

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private ILogger<MessageThread> Logger { get; set; } = default!;
    [Inject] private IMessageDateGrouper DateGrouper { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>The resolved row style of the current template.</summary>
    private ThreadTemplateStyle TemplateStyle { get; set; } = ThreadTemplateStyle.Default;

    /// <summary>Alternative UI rendered inside the thread before the scroll area (e.g. the expired-license alert).</summary>
    [Parameter] public RenderFragment? Overlay { get; set; }

    /// <summary>The chat being viewed — passed to the paywall sentinel.</summary>
    [Parameter] public string? ChatId { get; set; }

    /// <summary>Whether the thread is scrolled to its earliest message — passed to the paywall sentinel.</summary>
    [Parameter] public bool IsAtEarliest { get; set; }
    /// <summary>
    /// Fired when the user taps Retry on the <see cref="ThreadLoadState.Failed"/>
    /// placeholder. The owner re-runs the chat open.
    /// </summary>
    [Parameter] public EventCallback OnRetry { get; set; }
    /// <summary>When true, non-sent bubbles show the sender's display name above the bubble — the group-chat convention.</summary>
    [Parameter] public bool IsGroup { get; set; }

    /// <summary>
    /// Lifted media-view request from the bubbles. The owner treats
    /// this callback as the single viewer policy seam.
    /// </summary>
    [Parameter] public EventCallback<string> OnOpenMediaViewer { get; set; }

    /// <summary>The moment dividers and bubble timestamps format against.</summary>
    [Parameter] public DateTime? Now { get; set; }

    /// <summary>The messages of the thread, oldest first.</summary>
    [Parameter] public IReadOnlyList<MessageDto> Messages { get; set; } = Array.Empty<MessageDto>();

    /// <summary>The load state of the thread — drives the loading, error and empty placeholders.</summary>
    [Parameter] public ThreadLoadState LoadState { get; set; } = ThreadLoadState.Loaded;

    /// <summary>The attachments of the loaded messages.</summary>
    [Parameter] public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = Array.Empty<AttachmentInfo>();

    /// <summary>The effective redaction view for each visible message — parent-owned, like <see cref="Attachments"/>.</summary>
    [Parameter] public IReadOnlyDictionary<string, EffectiveRedactionSetDto> Redactions { get; set; } = new Dictionary<string, EffectiveRedactionSetDto>(StringComparer.Ordinal);
    private EffectiveRedactionSetDto? RedactionsFor(MessageDto message) => Redactions.TryGetValue(message.MessageId, out var set) ? set : null;

    /// <summary>Whether redacted content is shown masked.</summary>
    [Parameter] public bool IsRedactionMasked { get; set; } = true;

    /// <summary>Whether bubbles show their timestamps.</summary>
    [Parameter] public bool TimestampsVisible { get; set; } = true;

    /// <summary>Whether bubbles show their tapbacks.</summary>
    [Parameter] public bool TapbacksVisible { get; set; } = true;

    /// <summary>Fired when the user reaches the top and older messages remain — the preload trigger.</summary>
    [Parameter] public EventCallback OnLoadOlder { get; set; }

    /// <summary>Fired when the position becomes or stops being at the bottom.</summary>
    [Parameter] public EventCallback<bool> OnAtBottomChanged { get; set; }

    /// <summary>Whether the paged store still has messages 
    /// to pull.</summary>
    [Parameter] public bool HasMoreMessages { get; set; }

    /// <summary>Request token. Any change performs a scroll to the newest message.</summary>
    [Parameter] public int ScrollToLatestToken { get; set; }

    /// <summary>
    /// Request token. Any change performs a scroll to the earliest message.
    /// </summary>
    [Parameter] public int ScrollToEarliestToken { get; set; }

    /// <summary>Fired when the position becomes or stops being at the top.</summary>
    [Parameter] public EventCallback<bool> OnAtTopChanged { get; set; }

    /// <summary>Root style — the template reaches every thread surface through these properties.</summary>
    private string ThreadStyle
    {
        get
        {
            var imageScale = _imageScale;
            if (imageScale == null)
                return TemplateStyle.ToCssVariables();
            return ImageScaleCss.Combine(TemplateStyle.ToCssVariables(), imageScale.Scale);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-thread " + TemplateStyle.ToCssClasses());
        builder.AddAttribute(2, "style", ThreadStyle);
        builder.AddAttribute(3, "data-template-style", TemplateStyle.SettingsHash);
        builder.AddAttribute(4, "data-testid", "thread-view");
        builder.AddContent(5, Overlay);

        builder.OpenComponent<ImageResizeGesture>(6);
        builder.CloseComponent();

        // Placeholders show only while the list is empty. A failed or in-progress load with
        // messages already present keeps showing them.
        if (Messages.Count == 0 && LoadState == ThreadLoadState.Failed)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "message-thread-error");
            builder.AddAttribute(9, "data-testid", "thread-error");
            builder.AddAttribute(10, "role", "alert");
            builder.AddMarkupContent(11, "<span class=\"message-thread-error-text\">Couldn't load messages.</span>");
            if (OnRetry.HasDelegate)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "class", "message-thread-error-retry");
                builder.AddAttribute(15, "data-testid", "thread-error-retry");
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
                builder.AddContent(17, "Retry");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (Messages.Count == 0 && LoadState is ThreadLoadState.Idle or ThreadLoadState.Loading)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "message-thread-loading");
            builder.AddAttribute(20, "data-testid", "thread-loading");
            builder.AddContent(21, "Loading messages…");
            builder.CloseElement();
        }
        else if (Messages.Count == 0)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "message-thread-empty");
            builder.AddAttribute(24, "data-testid", "thread-empty");
            builder.AddContent(25, "No messages");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "message-thread-scroll");
            builder.AddAttribute(28, "onscroll", EventCallback.Factory.Create<EventArgs>(this, OnScrollAsync));
            builder.AddElementReferenceCapture(29, value => _scrollContainer = value);

            // The sentinel renders only when an entitlement service is registered and a non-empty
            // chat id is given.
            if (_entitlementRegistered && ChatId is { Length: > 0 } chatId)
            {
                builder.OpenComponent<PaywallSentinelCard>(30);
                builder.AddComponentParameter(31, "ChatId", chatId);
                builder.AddComponentParameter(32, "IsScrolledToTop", IsAtEarliest);
                builder.CloseComponent();
            }

            // Items is given the current _items list. RebuildItems always creates a new list, so a
            // rebuild reaches Virtualize as a changed parameter.
            builder.OpenComponent<Virtualize<MessageThreadItem>>(33);
            builder.AddComponentParameter(34, "Items", (ICollection<MessageThreadItem>)_items);
            builder.AddComponentParameter(35, "OverscanCount", ThreadOverscanCount);
            builder.AddComponentParameter(36, "ChildContent", (RenderFragment<MessageThreadItem>)RenderItem);
            builder.CloseComponent();

            // This empty element stays after the virtualized rows, at the end of the scroll
            // content.
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "message-thread-anchor");
            builder.AddElementReferenceCapture(39, value => _anchor = value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Renders one row — a date divider, or a quoted reply followed by its message bubble.</summary>
    private RenderFragment RenderItem(MessageThreadItem item) => itemBuilder =>
    {
        if (item.IsDivider)
        {
            itemBuilder.OpenComponent<DateDivider>(0);
            itemBuilder.AddComponentParameter(1, "Date", item.DividerDate);
            itemBuilder.AddComponentParameter(2, "Reason", item.DividerReason);
            itemBuilder.AddComponentParameter(3, "Now", Now);
            itemBuilder.CloseComponent();
            return;
        }

        itemBuilder.OpenComponent<QuotedReply>(4);
        itemBuilder.AddComponentParameter(5, "Message", item.Message);
        itemBuilder.AddComponentParameter(6, "ParentImages", ParentImagesFor(item.Message));
        itemBuilder.CloseComponent();

        itemBuilder.OpenComponent<MessageBubble>(7);
        itemBuilder.AddComponentParameter(8, "Message", item.Message);
        itemBuilder.AddComponentParameter(9, "InlineImages", ImagesFor(item.Message));
        itemBuilder.AddComponentParameter(10, "RichAttachments", AttachmentsFor(item.Message));
        itemBuilder.AddComponentParameter(11, "IsZoomTarget", IsLatestInbound(item.Message));
        itemBuilder.AddComponentParameter(12, "ShowSender", ShowSenderFor(item.Message));
        itemBuilder.AddComponentParameter(13, "EagerImages", IsInLandingViewport(item.Message));
        itemBuilder.AddComponentParameter(14, "OnOpenMediaViewer", EventCallback.Factory.Create<string>(this, OnOpenMediaViewer));
        itemBuilder.AddComponentParameter(15, "Redactions", RedactionsFor(item.Message));
        itemBuilder.AddComponentParameter(16, "IsRedactionMasked", IsRedactionMasked);
        itemBuilder.AddComponentParameter(17, "TimestampsVisible", TimestampsVisible);
        itemBuilder.AddComponentParameter(18, "TapbacksVisible", TapbacksVisible);
        itemBuilder.AddComponentParameter(19, "ShowDeliveryStatus", TemplateStyle.ShowDeliveryStatus);
        itemBuilder.AddComponentParameter(20, "Now", Now);
        itemBuilder.CloseComponent();
    };

    /// <summary>Resolves the style now and follows header edits until disposal.</summary>
    protected override void OnInitialized()
    {
        // Each service is optional. When one is missing, its feature (paywall card, header-driven
        // template, image scale) is simply skipped, with no failure.
        _entitlementRegistered = ServiceProvider.GetService(typeof(IEntitlementService)) is not null;
        _headerState = ServiceProvider.GetService(typeof(IChatHeaderState)) as IChatHeaderState;
        _imageScale = ServiceProvider.GetService(typeof(IImageScaleService)) as IImageScaleService;
        if (_imageScale is not null)
        {
            // Both events share one handler, and the scale argument is ignored because ThreadStyle
            // reads the current scale at render time.
            _imageScale.ScaleChanged += OnImageScaleChanged;
            _imageScale.ScaleCommitted += OnImageScaleChanged;
        }

        if (_headerState is not null)
            _headerState.Changed += OnHeaderStateChanged;

        ResolveTemplateStyle();
    }

    /// <summary>
    /// Detaches both live services so no service event can keep this instance
    /// alive or invoke it after navigation.
    /// </summary>
    public void Dispose()
    {
        if (_headerState is not null)
            _headerState.Changed -= OnHeaderStateChanged;
        if (_imageScale is not null)
        {
            _imageScale.ScaleChanged -= OnImageScaleChanged;
            _imageScale.ScaleCommitted -= OnImageScaleChanged;
        }
    }

    /// <summary>Repaints after the shared scale changes anywhere in the app.</summary>
    /// <param name="scale">The changed factor (unused; the re-render picks it up through <see cref="ThreadStyle"/>).</param>
    private void OnImageScaleChanged(double scale) => InvokeAsync(StateHasChanged);

    /// <summary>Re-resolves the template after a header edit on another surface.</summary>
    private void OnHeaderStateChanged() => InvokeAsync(() =>
    {
        var previous = TemplateStyle;
        ResolveTemplateStyle();
        // Rebuild only when the settings hash changed. A header edit that leaves the style as it
        // was keeps the current list instance.
        if (!string.Equals(previous.SettingsHash, TemplateStyle.SettingsHash, StringComparison.Ordinal))
        {
            // Display style changes the grouped rows, so recompute the render
            // list the same way a parameter set would.
            RebuildItems();
        }
        StateHasChanged();
    });

    /// <summary>
    /// The caller's template on gallery surfaces, where the header
    /// state tracks the global default and would paint every swatch
    /// with the selection's style. Unset, the header state's selection applies.
    /// </summary>
    [Parameter] public ExportTemplate? Template { get; set; }

    /// <summary>Resolves the row style from the given template or the header's selected predefined template.</summary>
    private void ResolveTemplateStyle()
    {
        // An explicit Template always wins, so header edits change the style only on surfaces that
        // leave it unset.
        TemplateStyle = Template is not null
            ? ThreadTemplateStyle.From(Template)
            : ThreadTemplateStyle.Resolve(_headerState?.SelectedTemplateId, PredefinedTemplates.All);
    }

    /// <summary>Computes the grouped render list from the current display style.</summary>
    private void RebuildItems()
    {
        // Group is given a null second argument here. A List result is reused as it is and
        // anything else is copied.
        var grouped = DateGrouper.Group(Messages, null);
        _items = grouped as List<MessageThreadItem> ?? grouped.ToList();
        // With date headers turned off the dividers are removed after grouping, so the message
        // order stays the same.
        if (TemplateStyle.DateHeaderStyle == DateHeaderStyle.None)
            _items = _items.Where(i => !i.IsDivider).ToList();
    }

    /// <summary>Regroups the rows and indexes the attachments by message on every parameter set.</summary>
    protected override void OnParametersSet()
    {
        ResolveTemplateStyle();
        RebuildItems();

        // Inline images are limited to attachments that are available and have an image MIME type.
        // Attachments without a message id are dropped from both indexes.
        _imagesByMessage = Attachments
            .Where(a => a.MessageId != null && IsImage(a) && a.IsAvailable)
            .ToLookup(a => a.MessageId!, StringComparer.Ordinal);
        _attachmentsByMessage = Attachments
            .Where(a => a.MessageId != null)
            .ToLookup(a => a.MessageId!, StringComparer.Ordinal);

        // Scan from the newest message backwards. With no inbound message the id stays null and no
        // bubble becomes the zoom target.
        _latestInboundId = null;
        for (int i = Messages.Count - 1; i >= 0; i--)
            if (!Messages[i].IsSent) { _latestInboundId = Messages[i].MessageId; break; }

        _landingViewportIds = LandingViewportIds(Messages);
    }

    /// <summary>
    /// Serves scroll requests first, then restores the position after older
    /// messages were prepended, or re-anchors to the newest message when the
    /// count changed otherwise.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Serve the earliest request before the latest one and return afterwards, so one render
        // never scrolls both ways. Taking _lastCount here as well keeps the count check that
        // follows from treating this render's growth as new data.
        if (ScrollToEarliestToken != _lastScrollToEarliestToken)
        {
            _lastScrollToEarliestToken = ScrollToEarliestToken;
            _lastCount = Messages.Count;
            // Drop any armed preload anchor, since a jump to the top makes the saved distance from
            // the bottom meaningless.
            _pendingRestoreFromBottom = null;
            if (Messages.Count > 0)
                await ScrollToEarliestAsync();
            return;
        }

        if (ScrollToLatestToken != _lastScrollToken)
        {
            _lastScrollToken = ScrollToLatestToken;
            // Take the count here so the same render does not also count as growth and scroll a
            // second time.
            _lastCount = Messages.Count;
            if (Messages.Count > 0)
                await ScrollToLatestAsync();
            return;
        }
        // When the count is unchanged, leave the position alone. This covers re-renders from
        // style, scale or redaction changes, which must not pull the reader back to the bottom.
        if (Messages.Count == _lastCount)
            return;

        // Use the captured distance only if the preload was armed at the count this render started
        // from. A grow that happened some other way (a new message at the bottom, or a second page
        // that arrived after the first) must not reuse an old anchor, so it falls through to the
        // scroll to the newest message.
        var restoreFromBottom = ResolvePrependAnchor(_pendingRestoreFromBottom, _armedAtCount, _lastCount);
        // Clear the anchor on every count change so one preload can drive at most one restore,
        // whether or not it was used.
        _pendingRestoreFromBottom = null;
        _lastCount = Messages.Count;

        if (restoreFromBottom is { } d)
            await RestoreScrollAfterPrependAsync(d);
        else if (Messages.Count > 0)
            await ScrollToLatestAsync();
    }

    /// <summary>
    /// Reanchors at the newest end of the viewport. Tries up to
    /// <see cref="MaxScrollAttempts"/> times: a pass that lands before the
    /// content has its height no-ops, so between attempts it waits for
    /// in-flight images and one short delay. When no attempt lands, a warning
    /// is logged with the message count and whether images were still pending.
    /// </summary>
    private async Task ScrollToLatestAsync()
    {
        for (int attempt = 1; attempt <= MaxScrollAttempts; attempt++)
        {
            // A false result means the content had no height yet, so the retry waits for images
            // and one frame-length delay. JS exceptions, a disconnected runtime or a cancellation
            // end the attempt without retrying or logging.
            bool landed;
            try
            {
                landed = await Js.InvokeAsync<bool>(
                    "weltavioScrollToBottom", _scrollContainer);
            }
            catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
            {
                return;
            }

            if (landed)
            {
                await ReportAtBottomAsync(true);
                return;
            }

            // No wait after the last attempt. The loop falls through to the warning instead.
            if (attempt < MaxScrollAttempts)
            {
                await WaitForImagesAsync();
                await Task.Delay(ScrollRetryDelayMs);
            }
        }

        // This runs only after all attempts returned false, never after an exception, so the
        // warning reports real misses only.
        var pendingImages = await HasPendingImagesAsync();
        Logger.LogWarning(
            "Thread scroll-to-newest did not land after {Attempts} attempts ({MessageCount} messages, imagesPending={ImagesPending}); the thread may be showing older messages.",
            MaxScrollAttempts, Messages.Count, pendingImages);
        await ReportAtBottomAsync(false);
    }

    /// <summary>
    /// Reanchors at the oldest end of the viewport. Mirrors <see
    /// cref="ScrollToLatestAsync"/>, including the attempt cap and failure log.
    /// </summary>
    private async Task ScrollToEarliestAsync()
    {
        for (int attempt = 1; attempt <= MaxScrollAttempts; attempt++)
        {
            bool landed;
            try
            {
                landed = await Js.InvokeAsync<bool>(
                    "weltavioScrollToTop", _scrollContainer);
            }
            catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
            {
                return;
            }

            if (landed)
            {
                await ReportAtTopAsync(true);
                return;
            }

            // There is no image wait here, unlike the scroll to the newest message, because images
            // loading below the top do not move the top edge.
            if (attempt < MaxScrollAttempts)
                await Task.Delay(ScrollRetryDelayMs);
        }

        Logger.LogWarning(
            "Thread scroll-to-earliest did not land after {Attempts} attempts ({MessageCount} messages); the thread may not be showing the first message.",
            MaxScrollAttempts, Messages.Count);
        await ReportAtTopAsync(false);
    }

    /// <summary>
    /// Waits briefly for in-flight image downloads so the scroll-to-bottom
    /// anchor lands on the real content height rather than the shorter
    /// pre-image height.
    /// </summary>
    private async Task WaitForImagesAsync()
    {
        try { await Js.InvokeAsync<bool>("weltavioWaitForThreadImages", _scrollContainer); }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>Whether any thread image is still loading.</summary>
    private async Task<bool> HasPendingImagesAsync()
    {
        try { return await Js.InvokeAsync<bool>("weltavioHasPendingImages", _scrollContainer); }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { return false; }
    }

    /// <summary>
    /// Invokes event callbacks without the automatic re-render that
    /// <see cref="ComponentBase"/> would add after each event.
    /// </summary>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem callback, object? arg) => callback.InvokeAsync(arg);

    /// <summary>
    /// Reports the top/bottom position and, when the user reaches the top
    /// while older messages remain, records the distance from the bottom and
    /// asks the owner to load older messages.
    /// </summary>
    private async Task OnScrollAsync()
    {
        ScrollPosition? position;
        try
        {
            position = await Js.InvokeAsync<ScrollPosition>("weltavioReadScrollPosition", _scrollContainer);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        { return; }

        if (position is null)
            return;

        await ReportAtBottomAsync(position.AtBottom);
        await ReportAtTopAsync(position.AtTop);

        // Arm the load only when the owner can act on it. Each scroll event that reaches the top
        // while more messages remain arms it again and overwrites the anchor and the count.
        if (position.AtTop && HasMoreMessages && OnLoadOlder.HasDelegate)
        {
            // The distance from the bottom is the value that survives a prepend. Older rows grow
            // scrollHeight above the viewport but leave this distance unchanged. Example:
            // scrollHeight 5000, clientHeight 800, scrollTop 0 gives 4200, and after 3000px are
            // prepended the restore puts scrollTop back at 8000 - 800 - 4200 = 3000.
            _pendingRestoreFromBottom = position.ScrollHeight - position.ClientHeight - position.ScrollTop;
            // Record the count the load starts from, so that ResolvePrependAnchor can match it
            // against the count before the next growth.
            _armedAtCount = Messages.Count;
            await OnLoadOlder.InvokeAsync();
        }
    }

    /// <summary>Restores the viewport after older rows grow above it, using the bottom anchor.</summary>
    private async Task RestoreScrollAfterPrependAsync(double distanceFromBottom)
    {
        try
        {
            await Js.InvokeAsync<bool>(
                "weltavioRestoreScrollFromBottom", _scrollContainer, distanceFromBottom);
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
        }
    }

    private async Task ReportAtBottomAsync(bool atBottom)
    {
        // Report only transitions, because OnScrollAsync calls this on every scroll event. The
        // null start value makes sure the first state is always reported. No delegate means
        // nothing is recorded, so a listener added later still gets the next report.
        if (_lastReportedAtBottom == atBottom || !OnAtBottomChanged.HasDelegate)
            return;
        _lastReportedAtBottom = atBottom;
        await OnAtBottomChanged.InvokeAsync(atBottom);
    }

    private async Task ReportAtTopAsync(bool atTop)
    {
        if (_lastReportedAtTop == atTop || !OnAtTopChanged.HasDelegate)
            return;
        _lastReportedAtTop = atTop;
        await OnAtTopChanged.InvokeAsync(atTop);
    }

    /// <summary>
    /// The pixel distance from the bottom captured as the scroll handler
    /// armed the preload — or null when no preload is pending, or when it was
    /// armed at a different message count than <paramref name="previousCount"/>.
    /// </summary>
    internal static double? ResolvePrependAnchor(double? pendingRestoreFromBottom, int armedAtCount, int previousCount)
        => pendingRestoreFromBottom is { } value && armedAtCount == previousCount
            ? value
            : null;

    /// <summary>
    /// The available, non-animated image attachments of this message, rendered
    /// inline in the bubble.
    /// </summary>
    private IReadOnlyList<AttachmentInfo> ImagesFor(MessageDto message)
        => [.. _imagesByMessage[message.MessageId]
            .Where(a => !MessageContentRenderer.IsAnimatedImage(a))];

    /// <summary>
    /// All attachments for this message, images included, handed to the bubble
    /// as its rich attachments.
    /// </summary>
    private IReadOnlyList<AttachmentInfo> AttachmentsFor(MessageDto message)
        => _attachmentsByMessage.Contains(message.MessageId)
            ? [.. _attachmentsByMessage[message.MessageId]]
            : [];

    /// <summary>
    /// Image attachments of the quoted parent message, keyed by the message's
    /// thread originator. Empty when there is none or it has no loaded images.
    /// </summary>
    private IReadOnlyList<AttachmentInfo> ParentImagesFor(MessageDto message)
        => message.ThreadOriginatorGuid is { Length: > 0 } originator && _imagesByMessage.Contains(originator)
            ? [.. _imagesByMessage[originator]]
            : [];
    /// <summary>
    /// The newest non-sent message in the page, for zoom's single-target
    /// guard.
    /// </summary>
    private bool IsLatestInbound(MessageDto message)
        => _latestInboundId != null
           && string.Equals(_latestInboundId, message.MessageId, StringComparison.Ordinal);

    /// <summary>Whether this message's bubble shows its sender name — groups only, styles that carry sender headers, and inbound messages.</summary>
    /// <param name="message">The message in question.</param>
    private bool ShowSenderFor(MessageDto message)
        => TemplateStyle.ShowSenderNames && IsGroup && !message.IsSent;

    /// <summary>
    /// Whether this message is among the newest rows shown on open — its
    /// images load eagerly.
    /// </summary>
    private bool IsInLandingViewport(MessageDto message)
        => _landingViewportIds.Contains(message.MessageId);

    /// <summary>
    /// The ids of the last <see cref="LandingViewportMessageCount"/> messages —
    /// the rows visible when the thread opens at its newest end.
    /// </summary>
    internal static HashSet<string> LandingViewportIds(IReadOnlyList<MessageDto> messages)
    {
        var visible = new HashSet<string>(StringComparer.Ordinal);
        if (messages is null)
            return visible;

        // Clamped at zero so that threads shorter than the landing count include every message.
        // Example: 50 messages gives indexes 30 to 49, and 8 messages gives all 8.
        int tail = Math.Max(0, messages.Count - LandingViewportMessageCount);
        for (int i = tail; i < messages.Count; i++)
            visible.Add(messages[i].MessageId);
        return visible;
    }

    private static bool IsImage(AttachmentInfo attachment)
    {
        var mime = attachment.MimeType;
        // The MIME prefix match ignores case, so "Image/PNG" counts as an image and a null MIME
        // type never does.
        return mime != null && ImageMimePrefixes.Any(p => mime.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    private static ILookup<string, AttachmentInfo> Empty() =>
        Array.Empty<AttachmentInfo>().ToLookup(_ => string.Empty, StringComparer.Ordinal);

    internal sealed record ScrollPosition
    {
        public bool AtTop { get; init; }
        public bool AtBottom { get; init; }
        public double ScrollTop { get; init; }
        public double ScrollHeight { get; init; }
        public double ClientHeight { get; init; }
    }
}
