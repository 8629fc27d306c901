namespace WeltaVio.App.Client.Services;

/// <summary>Settings-changed events over the event hub; implemented by <see cref="SettingsEventSubscriber"/>.</summary>
public interface ISettingsEventSource
{
    string? ConnectionId { get; }

    Task EnsureStartedAsync(CancellationToken cancellationToken);

    IDisposable SubscribeSettingsChanged(Action<WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent> onSettingsChanged);
}
