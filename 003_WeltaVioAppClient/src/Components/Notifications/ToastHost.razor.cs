/*
 * Shows the notification service's toasts and re-renders whenever the service raises Changed.
 * After every render it starts a delayed dismissal for each toast with a positive auto-dismiss
 * time, keyed by toast id so a toast has at most one timer running at a time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Notifications;

public partial class ToastHost : ComponentBase, IDisposable
{
    [Inject] private INotificationService Notifications { get; set; } = default!;

    private readonly HashSet<string> _armed = new(StringComparer.Ordinal);

    protected override void OnInitialized()
    {
        Notifications.Changed += OnChanged;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        ArmAutoDismissTimers();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void ArmAutoDismissTimers()
    {
        foreach (var toast in Notifications.Toasts)
        {
            // Add returns false for an id already armed, so later renders skip it; a null or
            // non-positive time leaves the toast until dismissed.
            if (toast.AutoDismissMs is { } ms && ms > 0 && _armed.Add(toast.Id))
            {
                var id = toast.Id;
                _ = DismissAfterAsync(id, ms);
            }
        }
    }

    private async Task DismissAfterAsync(string id, int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            Notifications.Dismiss(id);
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            _armed.Remove(id);
        }
    }

    public void Dispose()
    {
        Notifications.Changed -= OnChanged;
    }
}
