/*
 * Shows a chat's thread with redaction tools around it, but only when the redaction feature is
 * enabled and a chat id is set; otherwise the thread renders unchanged. When enabled, the thread
 * sits inside an auto-redact prompt within a dock layout, and the redaction workspace fills the
 * side panel while the shared redaction state marks it open. RefreshRedactionCountAsync recomputes
 * the chat's redaction count and overlays. It runs when the chat id or the Messages list instance
 * changes, on entitlement changes, when the prompt settles, on live broadcasts and through
 * RefreshAsync. It writes the count to IChatRedactionState and publishes overlays through
 * OnRedactionsResolved, and Dispose drops the subscriptions made in OnInitializedAsync.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Api;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Hosts redaction controls around a read/capture surface. When redaction is disabled the
/// surface is rendered unchanged; when enabled it keeps the thread output visible and adds
/// the redaction workspace as a side panel.
/// </summary>
public class RedactionPanelHost : ComponentBase, IDisposable
{
    /// <summary>
    /// Captured service provider, used to resolve optional services such as
    /// <see cref="IRedactionEventSource"/> lazily with a null fallback, so the component stays
    /// renderable when a service is not registered.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>The chat whose redaction surface this gates. Required.</summary>
    [Parameter, EditorRequired]
    public string ChatId { get; set; } = default!;

    /// <summary>The chat's message contents.</summary>
    [Parameter]
    public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = [];

    /// <summary>The existing thread/response-body content rendered on the primary surface.</summary>
    [Parameter] public RenderFragment? ThreadContent { get; set; }

    /// <summary>Resolved local overlays surfaced for read/capture redrawing.</summary>
    [Parameter]
    public EventCallback<IReadOnlyDictionary<string, EffectiveRedactionSetDto>> OnRedactionsResolved { get; set; }

    /// <summary>The message list the current counts were computed for.</summary>
    private IReadOnlyList<RedactionMessageBody> _countMessages = [];

    /// <summary>
    /// Published whenever there is no view, no messages or a failure, so the parent clears its
    /// overlays rather than keeping stale ones.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EffectiveRedactionSetDto> EmptyRedactions =
        new Dictionary<string, EffectiveRedactionSetDto>(System.StringComparer.Ordinal);

    [Inject] private IChatRedactionState RedactionState { get; set; } = default!;
    [Inject] private IRedactionClient RedactionClient { get; set; } = default!;
    [Inject] private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Dock position shared by the layout and the workspace so both place the panel alike; only
    /// OnPositionChanged updates it.
    /// </summary>
    private RedactionPanelPosition _position;
    /// <summary>
    /// Filled by the reference capture during an enabled render and null before that, so every
    /// caller checks it for null despite the initializer.
    /// </summary>
    private AutoRedactPrompt _autoRedactPrompt = default!;
    private bool _reviewOpen;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // This gate is repeated in OnParametersSetAsync, OnEntitlementChanged and
        // OnRedactionBroadcast; changing one without the others lets counts or subscriptions act
        // for a surface that is not shown.
        if (Entitlement.IsFeatureEnabled(WebFeature.Redaction) && !string.IsNullOrEmpty(ChatId))
        {
            __builder.OpenComponent<RedactionDockLayout>(0);
            __builder.AddComponentParameter(1, "Position", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_position));
            // HasPanel reads the shared state rather than a local flag, so a workspace opened or
            // closed elsewhere shows up here once OnRedactionStateChanged re-renders.
            __builder.AddComponentParameter(2, "HasPanel", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(RedactionState.IsWorkspaceOpen));
            __builder.AddAttribute(3, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "redaction-panel-host");
                __builder2.OpenComponent<AutoRedactPrompt>(6);
                __builder2.AddComponentParameter(7, "Client", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(RedactionClient));
                __builder2.AddComponentParameter(8, "ChatId", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ChatId));
                __builder2.AddComponentParameter(9, "Messages", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Messages));
                __builder2.AddComponentParameter(10, "OnReviewRequested", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OpenWorkspaceReview)));
                // After the prompt settles, the count and overlays are recomputed.
                __builder2.AddComponentParameter(11, "OnSettled", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RefreshRedactionCountAsync)));
                __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(13, ThreadContent);
                }
                ));
                // The captured instance lets broadcasts and entitlement changes ask the prompt to
                // refresh itself.
                __builder2.AddComponentReferenceCapture(14, (__value) => {
                    _autoRedactPrompt = (AutoRedactPrompt)__value;
                }
                );
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.AddAttribute(15, "Panel", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                if (RedactionState.IsWorkspaceOpen)
                {
                    __builder2.OpenComponent<RedactionWorkspace>(16);
                    __builder2.AddComponentParameter(17, "Client", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(RedactionClient));
                    __builder2.AddComponentParameter(18, "ChatId", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(ChatId));
                    // Constant true because this branch only renders when the feature is enabled.
                    __builder2.AddComponentParameter(19, "RedactionEnabled", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                    __builder2.AddComponentParameter(20, "UpgradeUrl", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Entitlement.SubscriptionUrl));
                    __builder2.AddComponentParameter(21, "Messages", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Messages));
                    __builder2.AddComponentParameter(22, "Position", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_position));
                    __builder2.AddComponentParameter(23, "PositionChanged", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<RedactionPanelPosition>(this, OnPositionChanged)));
                    __builder2.AddComponentParameter(24, "ReviewOpen", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(_reviewOpen));
                    __builder2.AddComponentParameter(25, "ReviewOpenChanged", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, OnReviewOpenChanged)));
                    __builder2.CloseComponent();
                }
            }
            ));
            __builder.CloseComponent();
        }
        else
        {
            // Feature off or no chat id: the thread content appears exactly as given, with no
            // prompt or panel.
            __builder.AddContent(26, ThreadContent);
        }
    }

    /// <summary>
    /// Subscribes to entitlement and redaction-state changes, then to the live redaction-changed
    /// broadcast so edits made elsewhere converge this surface. The event source is resolved
    /// defensively and skipped when it is not registered.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Both handlers are attached before the await, so changes raised while the broadcast hub
        // starts are still handled.
        Entitlement.Changed += OnEntitlementChanged;
        RedactionState.Changed += OnRedactionStateChanged;
        await SubscribeToRedactionBroadcastAsync();
    }

    private async Task SubscribeToRedactionBroadcastAsync()
    {
        object? svc = ServiceProvider.GetService(typeof(IRedactionEventSource));
        IRedactionEventSource? source = svc as IRedactionEventSource;
        // GetService returns null for an unregistered service, so the component runs without live
        // updates instead of failing.
        if (source is null) return;
        try
        {
            // Start the hub under the active device and subscribe to redaction changes.
            string? activeUdid = ServiceProvider.GetService(typeof(WeltaVio.App.Client.Services.IActiveDeviceProvider)) is WeltaVio.App.Client.Services.IActiveDeviceProvider p ? p.CurrentUdid : null;
            // Start-up is not tied to the component's lifetime; a null device id is passed when no
            // device provider is registered.
            await source.EnsureStartedAsync(activeUdid, CancellationToken.None);
            // Kept so Dispose can end the subscription.
            _redactionSubscription = source.SubscribeRedactionChanged(OnRedactionBroadcast);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (ServiceProvider.GetService(typeof(WeltaVio.App.Client.Services.IClientDiagnosticsLog)) is WeltaVio.App.Client.Services.IClientDiagnosticsLog log)
                log.Log(ClientLogLevel.Warning, "LiveUpdates",
                    $"Redaction live-refresh subscription failed to start: {ex.Message}");
        }
    }

    /// <summary>Broadcast received (possibly a background thread) — marshal to the renderer thread.</summary>
    private void OnRedactionBroadcast(string chatId) => InvokeAsync(async () =>
    {
        // Broadcasts keep arriving while the feature is off, so they are dropped here.
        if (string.IsNullOrEmpty(ChatId) || !Entitlement.IsFeatureEnabled(WebFeature.Redaction))
            return;
        // An empty chat id in the broadcast applies to every chat; a non-empty one must match
        // exactly, e.g. "b" is ignored while ChatId is "a".
        if (!string.IsNullOrEmpty(chatId) &&
            !string.Equals(chatId, ChatId, StringComparison.Ordinal))
            return;
        // The count is refreshed before the prompt here, the reverse of OnEntitlementChanged.
        await RefreshRedactionCountAsync();
        if (_autoRedactPrompt is not null)
            await _autoRedactPrompt.RefreshAsync();
        StateHasChanged();
    });

    protected override async Task OnParametersSetAsync()
    {
        if (Entitlement.IsFeatureEnabled(WebFeature.Redaction) && !string.IsNullOrEmpty(ChatId))
        {
            // Messages is compared by reference: a new list with the same items triggers a
            // refresh, while items changed inside the same list instance do not.
            if (!string.Equals(_countChatId, ChatId, StringComparison.Ordinal) ||
                !ReferenceEquals(_countMessages, Messages))
            {
                _countChatId = ChatId;
                _countMessages = Messages;
                await RefreshRedactionCountAsync();
            }
        }
        else
        {
            // Clearing the remembered chat id ensures that re-enabling the feature for the same
            // chat refreshes again.
            _countChatId = null;
            _countMessages = [];
            RedactionState.ResetCounts();
        }
    }

    private string? _countChatId;
    private IDisposable? _redactionSubscription;

    private async Task RefreshRedactionCountAsync()
    {
        // ChatId is read once so that every later call and the count apply to the same chat even
        // if the parameter changes during the awaits.
        string chatId = ChatId;
        if (string.IsNullOrEmpty(chatId))
            return;
        try
        {
            RedactionViewDto? view = await RedactionClient.GetMostRecentlyUsedViewAsync(chatId);
            // Without a recently used view, a default view is made or fetched.
            view ??= await RedactionClient.EnsureDefaultViewAsync(chatId);
            // No view or no messages yields a count of 0 and an empty overlay map.
            if (view is null || Messages.Count == 0)
            {
                RedactionState.ApplyCounts(chatId, 0);
                await PublishRedactionsAsync(EmptyRedactions);
                return;
            }
            IReadOnlyDictionary<string, EffectiveRedactionSetDto> resolved =
                await RedactionClient.ResolveEffectiveRedactionsAsync(view.ViewId, Messages.Select(m => m.MessageId).ToList());
            IReadOnlyDictionary<string, int> ruleCounts = await RedactionClient.CountRuleHitsAsync(view.ViewId, Messages);
            // The total is the number of redacted items in the resolved sets plus all rule hits;
            // e.g. 3 resolved items and rule hits {x: 2, y: 1} give 6.
            RedactionState.ApplyCounts(
                chatId,
                ChatRedactionState.CountRedactedItems(resolved) + ruleCounts.Values.Sum());
            // Publish the resolved redactions merged with the view's rules.
            IReadOnlyList<RedactionRuleDto> dropdownRules =
                await RedactionClient.ListRulesAsync(view.ViewId);
            // The published map merges the resolved sets with the view's rules for these messages.
            await PublishRedactionsAsync(RedactionSpanResolver.Merge(resolved, dropdownRules, Messages));
        }
        catch (Exception)
        {
            await PublishRedactionsAsync(EmptyRedactions);
            RedactionState.Reset(chatId);
        }
    }

    /// <summary>Invokes <see cref="OnRedactionsResolved"/> unless no handler is subscribed.</summary>
    private Task PublishRedactionsAsync(IReadOnlyDictionary<string, EffectiveRedactionSetDto> redactions) =>
        OnRedactionsResolved.HasDelegate
            ? OnRedactionsResolved.InvokeAsync(redactions)
            : Task.CompletedTask;

    /// <summary>
    /// Lets a parent force a recount, e.g. after editing messages in place, which
    /// OnParametersSetAsync would not detect.
    /// </summary>
    public Task RefreshAsync() => RefreshRedactionCountAsync();

    private void OnPositionChanged(RedactionPanelPosition position)
    {
        _position = position;
        StateHasChanged();
    }

    /// <summary>
    /// The shared flag opens the panel through HasPanel, and the local flag opens the review inside
    /// it.
    /// </summary>
    private void OpenWorkspaceReview()
    {
        RedactionState.SetWorkspaceOpen(true);
        _reviewOpen = true;
        StateHasChanged();
    }

    private void OnReviewOpenChanged(bool open)
    {
        _reviewOpen = open;
        StateHasChanged();
    }

    private void OnEntitlementChanged()
    {
        // Entitlement events may come from outside the renderer, so the work is marshalled onto
        // it.
        InvokeAsync(async () =>
        {
            if (Entitlement.IsFeatureEnabled(WebFeature.Redaction) && !string.IsNullOrEmpty(ChatId))
            {
                if (_autoRedactPrompt is not null)
                    await _autoRedactPrompt.RefreshAsync();
                await RefreshRedactionCountAsync();
            }
            else
            {
                // Losing the feature clears the counts; the layout falls back to plain thread
                // content on the next render.
                RedactionState.ResetCounts();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Shared-state changes only need a re-render, marshalled in case they arrive from another
    /// thread.
    /// </summary>
    private void OnRedactionStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;
        RedactionState.Changed -= OnRedactionStateChanged;
        // The subscription is null when no event source was registered or start-up failed.
        _redactionSubscription?.Dispose();
    }
}
