using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Wires the licence live-refresh path for this client runtime: connects the
/// Web Event Channel and subscribes <c>LicenseRefreshed</c> to
/// <see cref="IEntitlementService.RefreshAsync"/>, so the next entitlement
/// evaluation re-reads the Service instead of waiting out the TTL.
/// </summary>
/// <remarks>
/// This path is strictly redundant with the revalidation interval: any failure
/// here leaves the TTL as the sole mechanism and is logged, never surfaced as
/// an error. It is a no-op when the event source or the entitlement service
/// it would notify is not registered.
/// </remarks>
internal sealed class LicenseRefreshConnector : IDisposable
{
    private readonly IServiceProvider _services;
    private IDisposable? _subscription;

    internal LicenseRefreshConnector(IServiceProvider services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    internal async Task StartAsync()
    {
        // If either service is unregistered, the whole path is skipped and the revalidation TTL
        // stays the only refresh.
        if (_services.GetService(typeof(ILicenseEventSource)) is not ILicenseEventSource source
            || _services.GetService(typeof(IEntitlementService)) is not IEntitlementService entitlements)
        {
            return;
        }

        try
        {
            await source.EnsureStartedAsync(CancellationToken.None);
            _subscription = source.SubscribeLicenseRefreshed(() =>
            {
                // The refresh task is discarded so the hub callback returns at once. A failure of
                // that refresh is not observed here.
                _ = entitlements.RefreshAsync(CancellationToken.None);
            });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes through. Any other start or subscribe failure is only logged,
            // and only when a diagnostics log is registered; _subscription stays null, so Dispose
            // does nothing.
            if (_services.GetService(typeof(IClientDiagnosticsLog)) is IClientDiagnosticsLog diagnostics)
            {
                diagnostics.Log(
                    Core.Api.ClientLogLevel.Warning,
                    "LiveUpdates",
                    "Licence live-refresh subscription failed to start: " + exception.Message);
            }
        }
    }

    public void Dispose() => _subscription?.Dispose();
}
