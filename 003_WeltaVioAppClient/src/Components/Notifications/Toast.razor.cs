/*
 * Renders one toast notification: its severity picks a CSS class, and dismissing it passes the
 * notification's id to the parent's OnDismiss handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Notifications;

public partial class Toast : ComponentBase
{
    [Parameter, EditorRequired]
    public ToastNotification Notification { get; set; } = default!;

    [Parameter]
    public EventCallback<string> OnDismiss { get; set; }

    /// <summary>
    /// Any severity outside the four listed values falls back to the info styling.
    /// </summary>
    private static string SeverityClass(ToastSeverity severity) =>
        severity switch
        {
            ToastSeverity.Info => "toast-info",
            ToastSeverity.Success => "toast-success",
            ToastSeverity.Warning => "toast-warning",
            ToastSeverity.Error => "toast-error",
            _ => "toast-info"
        };

    private async Task DismissAsync()
    {
        // Without a notification or a bound handler, dismissing does nothing.
        if (Notification is not null && OnDismiss.HasDelegate)
        {
            await OnDismiss.InvokeAsync(Notification.Id);
        }
    }
}
