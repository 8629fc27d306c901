namespace WeltaVio.App.Client.Services;

/// <summary>
/// The shell's toast notifier. Keeps the shown toasts in arrival order until each is
/// dismissed or the whole list is cleared.
/// </summary>
public sealed class NotificationService : INotificationService
{
    /// <summary>
    /// Toasts hands out a copy, so a subscriber can enumerate it while Show or Dismiss changes this
    /// list.
    /// </summary>
    private readonly List<ToastNotification> _toasts = new();

    private int _sequence;

    /// <inheritdoc />
    public IReadOnlyList<ToastNotification> Toasts => _toasts.ToArray();

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public string Show(
        string message,
        ToastSeverity severity = ToastSeverity.Info,
        string? title = null,
        int? autoDismissMs = 5000)
    {
        // Interlocked keeps ids unique within this instance: toast-1, toast-2 and so on.
        var id = $"toast-{Interlocked.Increment(ref _sequence)}";
        return Show(new ToastNotification(id, message ?? string.Empty, severity, title, autoDismissMs));
    }

    /// <inheritdoc />
    public string Show(ToastNotification toast)
    {
        ArgumentNullException.ThrowIfNull(toast);

        // A toast passed in keeps its own id. A duplicate id is still added, and Dismiss then
        // removes every match.
        _toasts.Add(toast);
        Changed?.Invoke();
        return toast.Id;
    }

    /// <inheritdoc />
    public void Dismiss(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return; // nothing to dismiss, and no subscriber should hear about a no-op
        }

        // Changed fires only when at least one toast was actually removed.
        if (_toasts.RemoveAll(t => t.Id == id) > 0)
        {
            Changed?.Invoke();
        }
    }

    /// <inheritdoc />
    public void Clear()
    {
        if (_toasts.Count == 0)
        {
            return; // already empty — nothing for subscribers to react to
        }

        _toasts.Clear();
        Changed?.Invoke();
    }
}
