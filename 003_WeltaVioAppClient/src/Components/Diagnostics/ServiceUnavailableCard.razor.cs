using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Diagnostics;

/// <summary>
/// "The WeltaVio service isn't running" card — shown while the client is
/// disconnected from the local service — with an explicit retry, and a
/// reconnecting notice while a connection is being attempted.
/// </summary>
public partial class ServiceUnavailableCard : ComponentBase, IDisposable
{
    internal const string CardTestId = "service-unavailable";
    internal const string RetryButtonTestId = "service-unavailable-retry";
    internal const string ReconnectingTestId = "service-unavailable-reconnecting";

    private ServiceAvailability? _availability;

    /// <summary>
    /// Retry the connection. The retry button renders only when a handler is set.
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// With no ServiceAvailability registered the card assumes a connection and renders nothing.
    /// </summary>
    private ConnectionState State => _availability?.State ?? ConnectionState.Connected;

    protected override void OnInitialized()
    {
        // Optional lookup: the card works in trees that never register availability tracking.
        _availability = Services.GetService(typeof(ServiceAvailability)) as ServiceAvailability;
        if (_availability is not null)
        {
            // Subscribed only when the service exists; Dispose applies the same null check so
            // removal mirrors this.
            _availability.Changed += OnAvailabilityChanged;
        }
    }

    private void OnAvailabilityChanged() => InvokeAsync(StateHasChanged);

    private async Task RetryAsync()
    {
        // Guards direct calls as well; the markup already hides the button when no handler is set.
        if (OnRetry.HasDelegate)
        {
            await OnRetry.InvokeAsync();
        }
    }

    public void Dispose()
    {
        if (_availability is not null)
        {
            _availability.Changed -= OnAvailabilityChanged;
        }
    }
}
