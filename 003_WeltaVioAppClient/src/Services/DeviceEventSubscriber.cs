using Microsoft.AspNetCore.SignalR.Client;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Opens the client's gateway event-hub connection. This is the single line
/// over which the gateway re-broadcasts accelerator-pushed device events.
/// The relayed frames are projected into progress, roster, readiness,
/// state-change, error and extraction-completed subscriptions.
///
/// <para>The connection is a <see cref="WebEventHubClient"/>. Every
/// subscription is a message-typed handler registered on it. The frame's wire
/// method name only selects the handler and labels the receive-step logs.</para>
/// </summary>
internal sealed class DeviceEventSubscriber : IDeviceEventSource, IAsyncDisposable
{
    /// <summary>Wire method name of the gateway-relayed backup progress frame.</summary>
    internal const string BackupProgressMethod = "BackupProgress";
    /// <summary>Wire method name of the gateway-relayed extraction progress frame.</summary>
    internal const string ExtractionProgressMethod = "ExtractionProgress";
    /// <summary>Wire method name of the gateway-relayed device state-change frame.</summary>
    internal const string StateChangeMethod = "StateChange";
    /// <summary>Wire method name of the gateway-relayed device-connected roster frame.</summary>
    internal const string DeviceConnectedMethod = "DeviceConnected";
    /// <summary>Wire method name of the gateway-relayed device-disconnected roster frame.</summary>
    internal const string DeviceDisconnectedMethod = "DeviceDisconnected";
    /// <summary>Wire method name of the gateway-relayed device-state-changed roster frame.</summary>
    internal const string DeviceStateChangedMethod = "DeviceStateChanged";
    /// <summary>Wire method name of the gateway-relayed backup-completed frame.</summary>
    internal const string BackupCompletedMethod = "BackupCompleted";
    /// <summary>Wire method name of the gateway-relayed device error frame.</summary>
    internal const string ErrorMethod = "Error";

    private readonly WebEventHubClient _hub;
    private readonly HubReceiveBoundaryLog _receiveLog;
    private bool _started;

    internal DeviceEventSubscriber(WebEventHubClient hub, IClientDiagnosticsLog? diagnostics = null)
    {
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        _receiveLog = new HubReceiveBoundaryLog(diagnostics);

        // The hub's connection-state edges go to the boundary log and on to
        // this source's subscribers. This is wired once at construction.
        _hub.ConnectionStateChanged += connected =>
        {
            _receiveLog.RecordConnectionState(connected);
            ConnectionStateChanged?.Invoke(connected);
        };
    }

    /// <inheritdoc />
    public bool IsConnected => _hub.IsConnected;

    /// <inheritdoc />
    public event Action<bool>? ConnectionStateChanged;

    /// <inheritdoc />
    public async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        // Starts the shared connection. ConfigureAwait(false) keeps the
        // activation path off the caller's SynchronizationContext.
        await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
        // Set only after StartAsync completes, so a failed or cancelled start leaves every
        // Subscribe method throwing from EnsureStarted.
        _started = true;
    }

    /// <inheritdoc />
    public IDisposable SubscribeProgress(string deviceUdid, Action<DeviceProgressView> onProgress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceUdid);
        ArgumentNullException.ThrowIfNull(onProgress);
        // A frame for another device resolves to null and is dropped. A frame with no UDID matches
        // and is attributed to this subscription's device.
        return SubscribeProgressCore(
            e => Matches(e.DeviceUdid, deviceUdid) ? deviceUdid : null,
            onProgress);
    }

    /// <inheritdoc />
    public IDisposable SubscribeAllProgress(Action<DeviceProgressView> onProgress)
    {
        ArgumentNullException.ThrowIfNull(onProgress);
        // In the all-devices form a frame without a UDID cannot be attributed to any device, so it
        // resolves to null and is dropped.
        return SubscribeProgressCore(e => string.IsNullOrEmpty(e.DeviceUdid) ? null : e.DeviceUdid, onProgress);
    }

    private IDisposable SubscribeProgressCore(Func<EventBase, string?> resolveUdid, Action<DeviceProgressView> onProgress)
    {
        // Throws before any handler is registered, so a failed call leaves nothing
        // half-subscribed.
        EnsureStarted();

        var backup = _hub.On<BackupProgressEvent>(BackupProgressMethod,
            e => Dispatch(e, BackupProgressMethod, resolveUdid, onProgress, DeviceProgressView.From));
        var extraction = _hub.On<ExtractionProgressEvent>(ExtractionProgressMethod,
            e => Dispatch(e, ExtractionProgressMethod, resolveUdid, onProgress, DeviceProgressView.From));
        // Both progress handlers are disposed together, so one handle stops backup and extraction
        // progress alike.
        return new CompositeSubscription(backup, extraction);
    }

    /// <summary>
    /// Per-event body of a progress subscription. The typed event is
    /// delivered as its concrete <see cref="BackupProgressEvent"/> /
    /// <see cref="ExtractionProgressEvent"/> CLR type. The captured
    /// <paramref name="methodName"/> is used only as the diagnostic label of
    /// the receive-step logs.
    /// </summary>
    private void Dispatch<TEvent>(TEvent received, string methodName,
        Func<EventBase, string?> resolveUdid, Action<DeviceProgressView> onProgress,
        Func<string, TEvent, DeviceProgressView> project)
        where TEvent : EventBase
    {
        // The receive callback must not throw. Every step is diagnosed
        // best-effort, and no exception escapes.
        try
        {
            _receiveLog.Record(received);

            // The resolver runs inside the try, so a throwing resolver is logged as a dispatch
            // failure rather than escaping the receive callback.
            if (resolveUdid(received) is not { } forUdid)
            {
                // A frame that resolves to no device is dropped. The
                // boundary log records the drop.
                _receiveLog.RecordUnattributed(methodName, typeof(TEvent).Name, received.DeviceUdid);
                return;
            }

            // The UDID passed to the projection is the resolved one, not necessarily the frame's
            // own. In the single-device form a UDID-less frame is projected under the subscribed
            // device.
            onProgress(project(forUdid, received));
        }
        catch (Exception exception)
        {
            // The log gets the frame's raw UDID, which may be null or empty, and not the resolved
            // one.
            _receiveLog.RecordDispatchFailure(methodName, typeof(TEvent).Name, received.DeviceUdid, exception);
        }
    }

    /// <inheritdoc />
    public IDisposable SubscribeRoster(Action onRosterChanged)
    {
        ArgumentNullException.ThrowIfNull(onRosterChanged);
        EnsureStarted();
        var connected = _hub.On<DeviceConnectedEvent>(DeviceConnectedMethod,
            e =>
            {
                _receiveLog.Record(e);
                // A roster handler carries no payload. The caller is expected to re-read the
                // roster, and a callback exception is not caught here.
                onRosterChanged();
            });
        var disconnected = _hub.On<DeviceDisconnectedEvent>(DeviceDisconnectedMethod,
            e =>
            {
                _receiveLog.Record(e);
                onRosterChanged();
            });
        var state = _hub.On<DeviceStateChangedEvent>(DeviceStateChangedMethod,
            _ => onRosterChanged());
        var completed = _hub.On<BackupCompletedEvent>(BackupCompletedMethod,
            e =>
            {
                _receiveLog.Record(e);
                onRosterChanged();
            });
        return new CompositeSubscription(connected, disconnected, state, completed);
    }

    /// <inheritdoc />
    public IDisposable SubscribeReadiness(Action<DeviceReadinessView> onReadinessChanged)
    {
        ArgumentNullException.ThrowIfNull(onReadinessChanged);
        EnsureStarted();
        return _hub.On<DeviceStateChangedEvent>(DeviceStateChangedMethod,
            e =>
            {
                _receiveLog.Record(e);
                // A frame the readiness projection cannot map yields null and is skipped without a
                // callback.
                if (DeviceReadinessView.From(e) is { } view)
                {
                    onReadinessChanged(view);
                }
            });
    }

    /// <inheritdoc />
    public IDisposable SubscribeStateChange(Action<DeviceStateChange> onStateChanged)
    {
        ArgumentNullException.ThrowIfNull(onStateChanged);
        EnsureStarted();
        return _hub.On<StateChangeEvent>(StateChangeMethod,
            e =>
            {
                _receiveLog.Record(e);
                // The frame's own UDID is passed to the projection, with no per-device filter.
                // Every subscriber sees every device's state changes.
                if (DeviceStateChange.From(e.DeviceUdid, e) is { } change)
                {
                    onStateChanged(change);
                }
            });
    }

    /// <inheritdoc />
    public IDisposable SubscribeDeviceError(string deviceUdid, Action<string> onError)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceUdid);
        ArgumentNullException.ThrowIfNull(onError);
        EnsureStarted();
        // The gateway forwards every device's frames unfiltered, so the client
        // filters to this component's device by UDID. A frame without a UDID
        // passes, and a blank message is ignored.
        return _hub.On<ErrorEvent>(ErrorMethod,
            e =>
            {
                _receiveLog.Record(e);
                // Ordinal UDID match. A null or empty event UDID passes the filter, so a
                // device-less error reaches every per-device subscriber.
                if (Matches(e.DeviceUdid, deviceUdid) && !string.IsNullOrWhiteSpace(e.Message))
                {
                    onError(e.Message);
                }
            });
    }

    /// <inheritdoc />
    public IDisposable SubscribeExtractionCompleted(Action<string> onExtractionCompleted)
    {
        ArgumentNullException.ThrowIfNull(onExtractionCompleted);
        EnsureStarted();
        // The accelerator broadcasts the extraction lifecycle in
        // StateChangeEvent frames. A transition to FileDbExtracted is reported
        // with the affected device's UDID, whichever view's connection is
        // active.
        return _hub.On<StateChangeEvent>(StateChangeMethod,
            e =>
            {
                // This handler does not record to the boundary log. Any other new state, or a
                // frame that projects to null, is ignored.
                if (DeviceStateChange.From(e.DeviceUdid, e) is { NewState: Devices.Contracts.Models.DeviceState.FileDbExtracted } change)
                {
                    onExtractionCompleted(change.DeviceUdid);
                }
            });
    }

    private void EnsureStarted()
    {
        if (!_started)
        {
            throw new InvalidOperationException("EnsureStartedAsync must be called before registering handlers.");
        }
    }

    /// <summary>
    /// A null or empty event UDID counts as a match for any device. Otherwise the comparison is
    /// exact and case-sensitive.
    /// </summary>
    private static bool Matches(string? eventUdid, string deviceUdid) =>
        string.IsNullOrEmpty(eventUdid) || string.Equals(eventUdid, deviceUdid, StringComparison.Ordinal);

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _hub.DisposeAsync();

    /// <summary>
    /// Disposes a set of subscriptions as one. Disposing a handle does not stop
    /// the subscriber's connection.
    /// </summary>
    private sealed class CompositeSubscription : IDisposable
    {
        private readonly IDisposable[] _subscriptions;

        internal CompositeSubscription(params IDisposable[] subscriptions)
        {
            // The array is kept as passed, without a copy. Dispose runs in order, and an exception
            // in one handle stops the rest from being disposed.
            _subscriptions = subscriptions;
        }

        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
        }
    }
}
