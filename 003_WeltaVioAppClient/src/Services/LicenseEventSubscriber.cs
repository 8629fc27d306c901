using WeltaVio.Core.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Forwards one <c>LicenseRefreshed</c> frame off the licence Web Event
/// Channel hub to a handler. A dispatch failure is contained and logged against
/// this boundary: the hub transport catches and swallows a throwing handler
/// before its close hook runs, so an escaping exception would kill the
/// receive loop silently and end live refresh with nothing recorded.
/// </summary>
internal sealed class LicenseEventSubscriber : ILicenseEventSource
{
    internal const string LicenseRefreshedMethod = "LicenseRefreshed";

    private readonly WebEventHubClient _hub;
    private readonly HubReceiveBoundaryLog _receiveLog;
    private bool _started;

    internal LicenseEventSubscriber(WebEventHubClient hub, IClientDiagnosticsLog? diagnostics = null)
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

    public IDisposable SubscribeLicenseRefreshed(Action onLicenseRefreshed)
    {
        ArgumentNullException.ThrowIfNull(onLicenseRefreshed);

        // Handlers are refused until the hub has started. _started is set only after StartAsync
        // completes without throwing, so a failed start keeps this guard closed.
        if (!_started)
        {
            throw new InvalidOperationException(
                "EnsureStartedAsync must be called before registering handlers.");
        }

        return _hub.On<LicenseRefreshedEvent>(LicenseRefreshedMethod, received =>
        {
            try
            {
                // The frame is recorded before the handler runs, so it is logged even when the
                // handler then throws.
                _receiveLog.Record(received);
                onLicenseRefreshed();
            }
            catch (Exception exception)
            {
                // The failure is swallowed here on purpose. Letting it reach the transport would
                // end the receive loop with nothing recorded.
                _receiveLog.RecordDispatchFailure(
                    LicenseRefreshedMethod, nameof(LicenseRefreshedEvent), received.DeviceUdid, exception);
            }
        });
    }
}
