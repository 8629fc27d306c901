using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// Sticky, non-dismissible banner showing the SignalR hub connection
/// state. Display-only from this
/// component's perspective — <c>Disconnected</c> exposes a Retry affordance
/// (<see cref="OnRetry"/>) that the caller wires to a re-subscribe.
/// </summary>
public partial class ConnectionStatusBanner
{
    /// <summary>Current connection state from <see cref="NotificationService.ConnectionState"/>.</summary>
    [Parameter]
    public ConnectionState State { get; set; }

    /// <summary>
    /// Fires when the user clicks Retry (only rendered in
    /// <see cref="ConnectionState.Disconnected"/>).
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    /// <summary>
    /// Any state without its own entry, including Connected (which the markup never renders), falls
    /// back to the connecting style so the banner is never left without a state class.
    /// </summary>
    private static string StateClass(ConnectionState state) => state switch
    {
        ConnectionState.Connecting => "connection-status-connecting",
        ConnectionState.Reconnecting => "connection-status-reconnecting",
        ConnectionState.Disconnected => "connection-status-disconnected",
        _ => "connection-status-connecting"
    };

    /// <summary>
    /// The fallback matches the Connecting text so that StateClass and StateLabel stay in step for
    /// unlisted states.
    /// </summary>
    private static string StateLabel(ConnectionState state) => state switch
    {
        ConnectionState.Connecting => "Connecting to WeltaVio service…",
        ConnectionState.Reconnecting => "Reconnecting to WeltaVio service…",
        ConnectionState.Disconnected => "Disconnected from the WeltaVio service.",
        _ => "Connecting to WeltaVio service…"
    };

    /// <summary>
    /// The markup only renders Retry when a delegate is bound. The check here still keeps a click
    /// from an already-rendered button from doing anything after the callback is unbound.
    /// </summary>
    private async Task RetryAsync()
    {
        if (OnRetry.HasDelegate)
        {
            await OnRetry.InvokeAsync();
        }
    }
}
