namespace WeltaVio.App.Client.Services;

/// <summary>
/// Transient notification with an optional title and auto-dismiss delay. Part of assembly
/// <c>WeltaVio.App.Client</c>
/// </summary>
public sealed record ToastNotification(
    string Id,
    string Message,
    ToastSeverity Severity = ToastSeverity.Info,
    string? Title = null,
    int? AutoDismissMs = 5000);
