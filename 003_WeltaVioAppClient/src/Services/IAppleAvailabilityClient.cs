using WeltaVio.Devices.Contracts.IPC.Messages.Responses;

namespace WeltaVio.App.Client.Services;

/// <summary>Availability of Apple's device service on the host; implemented by <see cref="HttpAppleAvailabilityClient"/>.</summary>
public interface IAppleAvailabilityClient
{
    Task<AppleSupportState?> GetStateAsync(CancellationToken cancellationToken = default);

    Task<GetAppleAvailabilityResponse?> GetHealthAsync(CancellationToken cancellationToken = default);

    IDisposable SubscribeStateChanged(Action<AppleSupportState> onStateChanged);
}
