using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>Update events over the event hub; implemented by <see cref="UpdateEventSubscriber"/>.</summary>
public interface IUpdateEventSource
{
    string? ConnectionId { get; }

    Task EnsureStartedAsync(CancellationToken cancellationToken);

    IDisposable SubscribeUpdateApplying(Action<UpdateApplyingEvent> onUpdateApplying);

    IDisposable SubscribeUpdateAvailable(Action<UpdateAvailableEvent> onUpdateAvailable);
}
