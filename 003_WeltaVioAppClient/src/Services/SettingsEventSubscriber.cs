using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The SignalR half of <see cref="ISettingsEventSource"/>, shared by both host roots
/// (mirroring <see cref="ConversationListEventSubscriber"/>'s Startup/Desktop pattern).
/// Subscribes exactly one handler, to
/// <see cref="WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent"/> — the event the
/// service pushes after every successful Save/Update/Reset mutation — so a second tab
/// viewing the Settings page reloads and reapplies live instead of waiting for a refresh
/// (the Settings page's own Save path already reapplies in SAME-tab context via its own
/// reboot-required reload; this event is what closes the SECOND-tab half). Mirrors the
/// Messages page's own live-refresh subscription pattern (its own
/// <c>AppEnvironment.Mode</c>-keyed method-name switch not copied here, since this surfaces
/// exactly the one push its only consumer cares about).
/// </summary>
internal sealed class SettingsEventSubscriber : ISettingsEventSource
{
    /// <summary>
    /// The hub method name the service pushes on. It must match the server side exactly, or no
    /// event is ever received.
    /// </summary>
    internal const string ServiceSettingsChangedMethod = "ServiceSettingsChanged";

    private readonly WebEventHubClient _hub;
    private readonly HubReceiveBoundaryLog _receiveLog;
    /// <summary>
    /// Only set after a completed start. A start that throws leaves it false, so subscribing then
    /// throws.
    /// </summary>
    private bool _started;

    /// <param name="hub">The host's event-hub client; owns connection lifecycle.</param>
    /// <param name="diagnostics">Optional diagnostics surface for the per-event receive and
    /// dispatch-failure lines; a subscriber constructed without one (existing tests) still works.</param>
    internal SettingsEventSubscriber(WebEventHubClient hub, IClientDiagnosticsLog? diagnostics = null)
    {
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        _receiveLog = new HubReceiveBoundaryLog(diagnostics);
    }

    public string? ConnectionId => _hub.ConnectionId;

    public async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
        // Reached only when StartAsync returns, so _started never claims a connection that failed
        // to start.
        _started = true;
    }

    public IDisposable SubscribeSettingsChanged(
        Action<WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent> onSettingsChanged)
    {
        ArgumentNullException.ThrowIfNull(onSettingsChanged);
        // Subscribing before EnsureStartedAsync is rejected rather than registering a handler on
        // an unstarted hub.
        if (!_started)
        {
            throw new InvalidOperationException(
                $"{nameof(EnsureStartedAsync)} must be called before registering handlers.");
        }

        // The returned registration removes this handler when disposed.
        return _hub.On<WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent>(
            ServiceSettingsChangedMethod,
            received =>
            {
                // Dispatch is wrapped so the shared handler cannot propagate into
                // HubConnection's invocation pipeline on a per-event handler failure.
                try
                {
                    // Receipt is recorded before dispatch, so the event is logged even when the
                    // handler throws.
                    _receiveLog.Record(received);
                    onSettingsChanged(received);
                }
                catch (Exception ex)
                {
                    // A failing handler is logged and swallowed. Later events still dispatch to
                    // it.
                    _receiveLog.RecordDispatchFailure(
                        ServiceSettingsChangedMethod,
                        nameof(WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent),
                        received.DeviceUdid,
                        ex);
                }
            });
    }
}
