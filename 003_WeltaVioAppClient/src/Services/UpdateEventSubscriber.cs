/*
 * Adapts the shared hub client into the source of update events. EnsureStartedAsync starts the hub
 * connection and marks this subscriber as started, and only after that do the two Subscribe
 * methods accept handlers for the update-available and update-applying server methods. Each
 * registered callback first records the received event and then calls the caller's handler. Any
 * exception from either step is caught and recorded as a dispatch failure with the method name,
 * event type name and device id, so it never propagates back into the hub's receive loop. The
 * IDisposable returned is the hub registration itself.
 */
using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Web implementation of <see cref="IUpdateEventSource"/>. It subscribes the
/// already-authenticated hub connection held by <see cref="WebEventHubClient"/>
/// rather than opening a second SignalR connection.
/// </summary>
internal sealed class UpdateEventSubscriber : IUpdateEventSource
{
    /// <summary>
    /// These strings must match the names the server invokes on the hub; a handler registered under
    /// any other name is never called.
    /// </summary>
    internal const string UpdateAvailableMethod = "UpdateAvailable";
    internal const string UpdateApplyingMethod = "UpdateApplying";

    private readonly WebEventHubClient _hub;
    private readonly HubReceiveBoundaryLog _receiveLog;
    /// <summary>
    /// Set only after the hub start returns without throwing, and never reset, so subscriptions are
    /// still accepted after a later disconnect.
    /// </summary>
    private bool _started;

    internal UpdateEventSubscriber(
        WebEventHubClient hub,
        IClientDiagnosticsLog? diagnostics = null)
    {
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        _receiveLog = new HubReceiveBoundaryLog(diagnostics);
    }

    public string? ConnectionId => _hub.ConnectionId;

    public async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
        _started = true;
    }

    public IDisposable SubscribeUpdateApplying(Action<UpdateApplyingEvent> onUpdateApplying)
    {
        ArgumentNullException.ThrowIfNull(onUpdateApplying);
        // Fails early with a message naming this type's start method; the hub's own On check would
        // otherwise report its StartAsync instead.
        if (!_started)
        {
            throw new InvalidOperationException(
                $"{nameof(EnsureStartedAsync)} must be called before registering handlers.");
        }

        return _hub.On<UpdateApplyingEvent>(
            UpdateApplyingMethod,
            received =>
            {
                // Record sits inside the try, so a logging failure also skips the caller's handler
                // and is reported as a dispatch failure.
                try
                {
                    _receiveLog.Record(received);
                    onUpdateApplying(received);
                }
                catch (Exception ex)
                {
                    _receiveLog.RecordDispatchFailure(
                        UpdateApplyingMethod,
                        nameof(UpdateApplyingEvent),
                        received.DeviceUdid,
                        ex);
                }
            });
    }

    /// <summary>
    /// Mirrors SubscribeUpdateApplying; only the hub method name and the event type differ.
    /// </summary>
    public IDisposable SubscribeUpdateAvailable(Action<UpdateAvailableEvent> onUpdateAvailable)
    {
        ArgumentNullException.ThrowIfNull(onUpdateAvailable);
        if (!_started)
        {
            throw new InvalidOperationException(
                $"{nameof(EnsureStartedAsync)} must be called before registering handlers.");
        }

        return _hub.On<UpdateAvailableEvent>(
            UpdateAvailableMethod,
            received =>
            {
                try
                {
                    _receiveLog.Record(received);
                    onUpdateAvailable(received);
                }
                catch (Exception ex)
                {
                    _receiveLog.RecordDispatchFailure(
                        UpdateAvailableMethod,
                        nameof(UpdateAvailableEvent),
                        received.DeviceUdid,
                        ex);
                }
            });
    }
}
