namespace WeltaVio.App.Client.Services;

/// <summary>Severity of a toast notification.</summary>
public enum ToastSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
