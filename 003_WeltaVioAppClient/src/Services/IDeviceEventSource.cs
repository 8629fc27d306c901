namespace WeltaVio.App.Client.Services;

/// <summary>Device events relayed over the event hub; implemented by <see cref="DeviceEventSubscriber"/>.</summary>
public interface IDeviceEventSource
{
    bool IsConnected { get; }

    event Action<bool>? ConnectionStateChanged;

    Task EnsureStartedAsync(CancellationToken cancellationToken);

    IDisposable SubscribeProgress(string deviceUdid, Action<DeviceProgressView> onProgress);

    IDisposable SubscribeAllProgress(Action<DeviceProgressView> onProgress);

    IDisposable SubscribeRoster(Action onRosterChanged);

    IDisposable SubscribeReadiness(Action<DeviceReadinessView> onReadinessChanged);

    IDisposable SubscribeStateChange(Action<DeviceStateChange> onStateChanged);

    IDisposable SubscribeDeviceError(string deviceUdid, Action<string> onError);

    IDisposable SubscribeExtractionCompleted(Action<string> onExtractionCompleted);
}
