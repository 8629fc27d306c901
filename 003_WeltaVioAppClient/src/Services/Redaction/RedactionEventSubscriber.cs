using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.IPC.Events.Redaction;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// The web client's REDACT event registration over <c>WebEventHubClient</c>
/// (<see cref="IRedactionEventSource"/>). Registration uses
/// <c>WebEventHubClient.On&lt;T&gt;(methodName, handler)</c>.
/// <para>
/// Incoming server events are recorded into <see cref="HubReceiveBoundaryLog"/> BEFORE the handler
/// runs, so a failing dispatch can be diagnosed.
/// </para>
/// </summary>
internal sealed class RedactionEventSubscriber : IRedactionEventSource
{
    // Hub method names the server pushes.
    internal const string RedactionViewCreatedMethod = "RedactionViewCreated";
    /// <summary>
    /// The server sends these names, so each string has to match a server method name exactly, or
    /// that event is never delivered.
    /// </summary>
    internal const string RedactionViewUpdatedMethod = "RedactionViewUpdated";
    internal const string RedactionViewDeletedMethod = "RedactionViewDeleted";
    internal const string AutoRedactListChangedMethod = "AutoRedactListChanged";
    internal const string AutoRedactMatchesChangedMethod = "AutoRedactMatchesChanged";

    // The one hub method the client itself INVOKES.
    internal const string JoinDeviceGroupMethod = "JoinDeviceGroupAsync";

    private readonly WebEventHubClient _hub;
    private readonly HubReceiveBoundaryLog _receiveLog;
    /// <summary>
    /// This is set only after StartAsync completes. SubscribeRedactionChanged checks it, so a start
    /// that throws leaves it false.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set before the join call and never cleared, so a reconnect rejoins the most recent device
    /// even when that first join failed.
    /// </summary>
    private string? _joinedDeviceUdid;

    internal RedactionEventSubscriber(WebEventHubClient hub, IClientDiagnosticsLog? diagnostics = null)
    {
        _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        _receiveLog = new HubReceiveBoundaryLog(diagnostics);

        // Rejoin the device group after a reconnect, or the client would silently stop receiving
        // its own events while still connected.
        _hub.Reconnected = RejoinAsync;
    }

    /// <inheritdoc/>
    public async Task EnsureStartedAsync(string deviceUdid, CancellationToken cancellationToken)
    {
        await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
        // This is set before the optional group join, so handlers can be registered even when no
        // device is given or the join throws.
        _started = true;

        if (!string.IsNullOrWhiteSpace(deviceUdid))
        {
            _joinedDeviceUdid = deviceUdid;
            await _hub.InvokeAsync(JoinDeviceGroupMethod, deviceUdid, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// With no device joined there is no group to restore. CancellationToken.None is used because
    /// the reconnect callback has no caller token to pass through.
    /// </summary>
    private Task RejoinAsync()
    {
        var deviceUdid = _joinedDeviceUdid;
        return deviceUdid is null
            ? Task.CompletedTask
            : _hub.InvokeAsync(JoinDeviceGroupMethod, deviceUdid, CancellationToken.None);
    }

    /// <inheritdoc/>
    public IDisposable SubscribeRedactionChanged(Action<string?> onRedactionChanged)
    {
        ArgumentNullException.ThrowIfNull(onRedactionChanged);
        if (!_started)
        {
            throw new InvalidOperationException(
                "EnsureStartedAsync must be called before registering handlers.");
        }

        // All five registrations are returned as one handle. Disposing it removes every handler,
        // so a caller cannot keep some events and drop others.
        return new CompositeSubscription(
        [
            On<RedactionViewCreatedEvent>(
                RedactionViewCreatedMethod, static e => e.View?.ChatId, onRedactionChanged),
            On<RedactionViewUpdatedEvent>(
                RedactionViewUpdatedMethod, static e => e.ChatId, onRedactionChanged),
            On<RedactionViewDeletedEvent>(
                RedactionViewDeletedMethod, static e => e.ChatId, onRedactionChanged),
            On<AutoRedactMatchesChangedEvent>(
                AutoRedactMatchesChangedMethod, static e => e.ChatId, onRedactionChanged),
            On<AutoRedactListChangedEvent>(
                AutoRedactListChangedMethod, static _ => null, onRedactionChanged),
        ]);
    }

    /// <summary>
    /// Registers one typed handler with a dispatch guard: the event is recorded, then the callback is
    /// invoked with the event's chat id, and any exception is recorded as a dispatch failure instead of
    /// escaping into the hub connection.
    /// </summary>
    private IDisposable On<TEvent>(
        string methodName,
        Func<TEvent, string?> chatIdOf,
        Action<string?> onRedactionChanged) where TEvent : EventBase
    {
        return _hub.On<TEvent>(methodName, received =>
        {
            try
            {
                // Recording comes before the callback, so an event that makes the handler throw
                // has already been logged.
                _receiveLog.Record(received);
                onRedactionChanged(chatIdOf(received));
            }
            catch (Exception e)
            {
                // The exception is swallowed here, so the handler's caller never sees a failing
                // callback. Only the receive log holds it.
                _receiveLog.RecordDispatchFailure(methodName, typeof(TEvent).Name, received.DeviceUdid, e);
            }
        });
    }

    /// <summary>Disposes every registration from one <see cref="SubscribeRedactionChanged"/> call.</summary>
    private sealed class CompositeSubscription : IDisposable
    {
        private readonly IReadOnlyList<IDisposable> _registrations;

        public CompositeSubscription(IReadOnlyList<IDisposable> registrations)
        {
            _registrations = registrations;
        }

        public void Dispose()
        {
            // If one registration throws while disposing, the registrations after it are left in
            // place.
            foreach (var registration in _registrations)
            {
                registration.Dispose();
            }
        }
    }
}
