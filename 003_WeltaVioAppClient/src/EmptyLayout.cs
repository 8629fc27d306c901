/*
 * Wraps views rendered with this layout in a PanelErrorBoundary that holds the page body, followed
 * by a service-unavailable card, an update notice, a billing banner and a toast host. The card's
 * retry calls RetryServiceConnectionAsync. That method looks up ServiceAvailability and
 * WebEventHubClient from the container, reports Connecting and tries to start the hub. It then
 * reports Connected or Disconnected from the hub's IsConnected flag. If either service is not
 * registered, retry returns without reporting anything.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Components.Banners;
using WeltaVio.App.Client.Components.Diagnostics;
using WeltaVio.App.Client.Components.Notifications;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Diagnostics;

namespace WeltaVio.App.Client
{
    public class EmptyLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<WeltaVio.App.Client.Components.Diagnostics.PanelErrorBoundary>(0);
            __builder.AddComponentParameter(1, "PanelName", (object)"This view");
            __builder.AddComponentParameter(2, "Message", (object)"Retrying usually clears this.");
            __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
            {
                // Body is the routed page; the four components after it render as its siblings
                // inside the same boundary.
                __builder2.AddContent(4, Body);
                __builder2.AddMarkupContent(5, "\r\n    ");
                __builder2.OpenComponent<WeltaVio.App.Client.Components.Diagnostics.ServiceUnavailableCard>(6);
                // Passing this as the receiver makes the layout re-render once the retry task
                // finishes.
                __builder2.AddComponentParameter(7, "OnRetry", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RetryServiceConnectionAsync)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(8, "\r\n    ");
                __builder2.OpenComponent<WeltaVio.App.Client.Components.Notifications.UpdateNotice>(9);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(10, "\r\n    ");
                __builder2.OpenComponent<WeltaVio.App.Client.Components.Banners.BillingAttentionBanner>(11);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(12, "\r\n    ");
                __builder2.OpenComponent<WeltaVio.App.Client.Components.Notifications.ToastHost>(13);
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Services are resolved on demand through the provider, so a missing registration turns
        /// retry into a no-op instead of an injection failure.
        /// </summary>
        [Inject]
        private IServiceProvider Services { get; set; } = null!;

        private async Task RetryServiceConnectionAsync()
        {
            var availability = Services.GetService(typeof(ServiceAvailability)) as ServiceAvailability;
            if (availability is null) { return; }

            var hub = Services.GetService(typeof(WebEventHubClient)) as WebEventHubClient;
            if (hub is null) { return; }

            availability.Report(ConnectionState.Connecting);
            try
            {
                await hub.StartAsync();
            }
            catch (Exception)
            {
                // The explicit Report below restores the state the card should show
                // (a still-down service stays Disconnected).
            }

            // The final state comes from IsConnected whether or not StartAsync threw, so the card
            // is not left on Connecting once this method returns.
            availability.Report(hub.IsConnected ? ConnectionState.Connected : ConnectionState.Disconnected);
        }
    }
}
