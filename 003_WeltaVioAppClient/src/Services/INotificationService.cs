namespace WeltaVio.App.Client.Services;

/// <summary>The toast queue; implemented by <see cref="NotificationService"/>.</summary>
public interface INotificationService
{
    IReadOnlyList<ToastNotification> Toasts { get; }

    event Action? Changed;

    string Show(string message, ToastSeverity severity = ToastSeverity.Info, string? title = null, int? autoDismissMs = 5000);

    string Show(ToastNotification toast);

    void Dismiss(string id);

    void Clear();
}
