namespace WeltaVio.App.Client.Services;

/// <summary>Licence-refreshed events over the event hub; implemented by <see cref="LicenseEventSubscriber"/>.</summary>
public interface ILicenseEventSource
{
    string? ConnectionId { get; }

    Task EnsureStartedAsync(CancellationToken cancellationToken);

    IDisposable SubscribeLicenseRefreshed(Action onLicenseRefreshed);
}
