using System.Threading.Tasks;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ManualRedact = WeltaVio.App.Client.Components.Redaction.ManualRedact;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Chat-shell host for the drag-select redaction experience. Mounts the floating
/// redact chip once, owns its lifecycle, re-syncs the JS selection watcher every
/// render and drops any stale chip when the active chat changes. Entitlement gating
/// and the persist path live here rather than in the pure presenter.
/// </summary>
public partial class SelectionRedactionHost : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IRedactionClient RedactionClient { get; set; } = default!;

    [Inject]
    private IEntitlementService Entitlement { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    /// <summary>The active chat. Drives chip visibility, scope, and every RPC.</summary>
    [Parameter, EditorRequired]
    public string ChatId { get; set; } = null!;

    /// <summary>Raised after a redaction is persisted so the host can refresh markers.</summary>
    [Parameter]
    public EventCallback OnRedactionCreated { get; set; }

    /// <summary>
    /// Test seam: supplies the browser selection without a real <c>IJSRuntime</c>.
    /// Production leaves it unset and reads via <c>Js</c>.
    /// </summary>
    [Parameter]
    public Func<Task<ManualRedact.BrowserSelection?>>? ReadSelectionOverride { get; set; }

    // A still-visible chip must be dropped the instant the chat changes.
    private string? _watchedChatId;

    private SelectionChipPresenter? _chip;
    private SelectionWatchSubscription? _watch;

    protected override void OnInitialized()
    {
        _chip = new SelectionChipPresenter(() => InvokeAsync(StateHasChanged), () => ChatId);
        _watch = new SelectionWatchSubscription(
            Js,
            () => AffordanceEnabled,
            work => InvokeAsync(work),
            () => DotNetObjectReference.Create(this),
            nameof(OnSelectionChanged));
        Entitlement.Changed += OnEntitlementChanged;
    }

    /// <summary>
    /// The drag-select affordance follows the shared Redaction entitlement, not a local constant.
    /// </summary>
    private bool AffordanceEnabled => Entitlement.IsFeatureEnabled(WebFeature.Redaction)
        && !string.IsNullOrEmpty(ChatId);

    protected override void OnParametersSet()
    {
        // Ordinal comparison means a chat id differing only by case counts as a new chat and hides
        // the chip.
        if (!string.Equals(_watchedChatId, ChatId, StringComparison.Ordinal))
        {
            _watchedChatId = ChatId;
            // Hides synchronously, so a chip from the previous chat is never rendered with the new
            // ChatId.
            _chip!.HideNow();
        }
    }

    /// <summary>
    /// Sync runs after every render, not only the first, so the watcher follows entitlement and
    /// ChatId changes that arrive as parameters.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The subscription is told a render happened before syncing, so it can tell a first render
        // from later ones.
        _watch!.MarkRendered();
        await _watch.SyncAsync();
    }

    /// <summary>
    /// Entitlement may change off the renderer's context; InvokeAsync marshals the sync and
    /// re-render back onto it, and the task is discarded because the event is void.
    /// </summary>
    private void OnEntitlementChanged() => _ = InvokeAsync(async () =>
    {
        await _watch!.SyncAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Called from JavaScript through the <c>.NET</c> reference.
    /// </summary>
    [JSInvokable]
    public Task OnSelectionChanged(SelectionSnapshot? snapshot)
    {
        // A null snapshot, a hidden one or empty text all schedule a dismiss rather than hiding at
        // once.
        if (snapshot is not { Visible: true, Text.Length: > 0 })
        {
            _chip!.ScheduleDismiss();
            return Task.CompletedTask;
        }

        return _chip!.ShowAsync(snapshot.Text, snapshot.AnchorX, snapshot.AnchorY);
    }

    private Task RedactSelectionAsync(string text) => PersistAsync(RedactionOccurrenceScope.ThisOccurrence, text);

    private Task RedactEveryOccurrenceAsync(string text) => PersistAsync(RedactionOccurrenceScope.EveryOccurrence, text);

    /// <summary>
    /// Persists a manual redaction: normalize the JS selection against the message body,
    /// resolve the view, and send <see cref="ManualRedactionRequest"/>. "Redact every
    /// occurrence" also sends the matched phrase.
    /// </summary>
    private async Task PersistAsync(RedactionOccurrenceScope scope, string text)
    {
        // ChatId is captured once so a chat switch during the awaits below cannot mix two chats in
        // one request.
        var chatId = ChatId;
        if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(text))
        {
            return;
        }

        var selection = await ReadSelectionAsync();
        if (selection is null || string.IsNullOrEmpty(selection.MessageId))
        {
            return;
        }

        // The offsets are checked against the full message body when JS supplies one, and against
        // the selected text otherwise.
        var normalized = RedactionSelectionNormalizer.Normalize(
            selection.Body ?? selection.Text,
            selection.Start,
            selection.Length,
            selection.Text);
        // Rejected selections are dropped silently; the chip stays as it was and nothing is
        // persisted.
        if (!normalized.Accepted)
        {
            return;
        }

        // Uses the most recently used view and creates a default only when there is none, so the
        // first redaction in a chat still has a view.
        var view = await RedactionClient.GetMostRecentlyUsedViewAsync(chatId)
            ?? await RedactionClient.EnsureDefaultViewAsync(chatId);
        if (view is null)
        {
            return;
        }

        var payload = new ManualRedactionRequest(
            chatId,
            selection.MessageId,
            view.ViewId,
            normalized.Start,
            normalized.Length,
            scope,
            scope == RedactionOccurrenceScope.EveryOccurrence ? normalized.Text : null);

        try
        {
            // A payload that fails validation is dropped without a server call.
            RedactionSpanValidation.Validate(payload);
        }
        catch (ArgumentException)
        {
            return;
        }

        // The selection is cleared and listeners notified only after the add call returns; if it
        // throws, neither happens.
        await RedactionClient.AddManualRedactionAsync(payload);
        await ClearBrowserSelectionAsync();
        await OnRedactionCreated.InvokeAsync();
    }

    private async Task DismissAsync()
    {
        _chip!.HideNow();
        await ClearBrowserSelectionAsync();
    }

    /// <summary>
    /// Clearing the selection is best-effort, and a JSException from the page is swallowed.
    /// </summary>
    private async Task ClearBrowserSelectionAsync()
    {
        try
        {
            await Js.InvokeVoidAsync("weltavioClearRedactionSelection");
        }
        catch (JSException)
        {
        }
    }

    /// <summary>
    /// Reads the current browser selection. Uses <see cref="ReadSelectionOverride"/>
    /// when a test supplies one.
    /// </summary>
    private async Task<ManualRedact.BrowserSelection?> ReadSelectionAsync()
    {
        if (ReadSelectionOverride is not null)
        {
            return await ReadSelectionOverride();
        }

        return await Js.InvokeAsync<ManualRedact.BrowserSelection?>("weltavioReadRedactionSelection");
    }

    /// <summary>
    /// The handler is detached first so an entitlement change during disposal cannot sync a watcher
    /// being torn down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Entitlement.Changed -= OnEntitlementChanged;
        _chip!.Dispose();
        await _watch!.DisposeAsync();
    }

    public sealed record SelectionSnapshot(bool Visible, string? Text, double AnchorX, double AnchorY);
}
