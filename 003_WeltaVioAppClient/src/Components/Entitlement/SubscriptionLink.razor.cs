using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Entitlement;

/// <summary>
/// The subscribe call to action, opening the checkout page in a new browser tab.
/// </summary>
public partial class SubscriptionLink : ComponentBase
{
    /// <summary>
    /// Used only when no ChildContent is given; the href always comes from the entitlement
    /// service's CheckoutUrl, whatever the label.
    /// </summary>
    private const string DefaultLabel = "Get WeltaVio Complete";

    [Inject] private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// Additional CSS classes for the link, such as its placement on a banner.
    /// </summary>
    [Parameter]
    public string? CssClass { get; set; }

    /// <summary>
    /// Link content; defaults to the subscribe call to action.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }
}
