namespace WeltaVio.App.Client.Services.Redaction;


/// <summary>
/// Client-side source for Phase 14 (#70)'s cross-surface redaction-change event channel:
/// the Console's <c>RedactionEditor</c>, the Store app's <c>ConversationPageModel</c>,
/// and any future surface all raise the same event, and every conversation surface — the
/// one owning the raising editor <em>and</em> any other surface currently showing that
/// same chat — must refresh from the server (re-render the effective redaction set, clear
/// any in-memory occurrence selection, refresh its redaction-view list) as soon as it
/// fires, rather than holding a stale open-but-never-saved buffer.
///
/// Subscription is app/view-buffer scoped (#14): <see cref="EnsureStartedAsync"/> is
/// based on the <em>device UDID</em>, not the chat id — the event is app-wide by design,
/// and each conversation view's own no-open-duplicate-client-buffer invariant is what
/// makes an app/device-scoped event still safe to fan out as a plain full refresh. Mirrors
/// the bounded-reconnect shape <c>ConversationLiveStateSource</c> uses for historical
/// mirror-sync events, just against a different server hub path.
///
/// This is a live feed, not a persisted one — anything the client missed while its
/// connection was down is reconstructed by the next section load's first normal server
/// read, the same way the Phase 5 <c>RevisionChanged</c> channel handles it; no offset or
/// replay protocol is needed.
/// </summary>
public interface IRedactionEventSource
{
    /// <summary>Lazily connects and subscribes to the server's
    /// <c>RedactionChanged</c> SignalR event for <paramref name="deviceUdid"/> (the
    /// device-scoped group, per #77). Idempotent — the same UDID is a no-op; switching
    /// devices reconnects. Cheap to call from a conversation component before it
    /// subscribes to the change callback. Never throws for a connection problem;
    /// subscriptions simply see no events until a connection is up.</summary>
    Task EnsureStartedAsync(string deviceUdid, CancellationToken cancellationToken);

    /// <summary>Subscribe to server-announced redaction changes; the delegate receives
    /// the changed view's id. Disposing unsubscribes. The delegate is invoked on
    /// SignalR's callback thread — each Blazor consumer is expected to marshal to its
    /// own renderer thread via its own <c>InvokeAsync</c>.</summary>
    IDisposable SubscribeRedactionChanged(Action<string> onRedactionChanged);
}
