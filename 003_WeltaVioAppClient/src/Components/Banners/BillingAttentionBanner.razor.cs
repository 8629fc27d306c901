using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Persistent banner rendered whenever the desktop learned that the user's
/// recurring subscription payment failed and didn't recover. Hidden by
/// default; the component stays mounted and toggles its visibility through
/// the entitlement service's <see cref="IEntitlementService.BillingNeedsAttention"/>
/// peek. The component also subscribes to the entitlement service's Changed
/// event so the banner appears immediately after a fresh-state refresh
/// flips the flag.
/// </summary>
/// <remarks>
/// Copy is deliberately steady-state, not action-oriented around a single
/// feature — the banner serves as a reminder, not an in-flow gate (the
/// feature gates handle that). Headline + detail + CTA carry the same
/// message: manage billing links to the billing portal (sourced from
/// <see cref="IEntitlementService.BillingPortalUrl"/>).
/// </remarks>
public class BillingAttentionBanner : ComponentBase, IDisposable
{
    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The service flag is read on every render, so visibility follows the latest entitlement
        // state once Changed triggers a re-render.
        if (!Entitlement.BillingNeedsAttention)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "billing-attention");
        builder.AddAttribute(2, "role", "alert");
        builder.AddAttribute(3, "data-testid", "billing-attention");
        builder.AddMarkupContent(4, "<p class=\"billing-attention-headline\" data-testid=\"billing-attention-headline\">Your subscription didn't renew.</p>\r\n        ");
        builder.AddMarkupContent(5, "<p class=\"billing-attention-detail\" data-testid=\"billing-attention-detail\">You still have redaction, full history, and PDF exports for now. Check your billing details to keep them.</p>\r\n        ");

        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "billing-attention-cta");
        builder.AddAttribute(8, "data-testid", "billing-attention-cta");
        // The portal URL comes straight from the service; rel noopener noreferrer keeps the new
        // tab from reaching back into this window.
        builder.AddAttribute(9, "href", Entitlement.BillingPortalUrl);
        builder.AddAttribute(10, "target", "_blank");
        builder.AddAttribute(11, "rel", "noopener noreferrer");
        builder.AddMarkupContent(12, "\r\n            Manage billing\r\n        ");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Subscribed for the component's lifetime; Dispose must unsubscribe or the service keeps
        // this instance alive and re-renders a detached component.
        Entitlement.Changed += OnEntitlementChanged;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;
    }

    private void OnEntitlementChanged()
    {
        // Changed may fire off the renderer's sync context, so StateHasChanged is marshalled
        // through InvokeAsync; the task is discarded deliberately.
        _ = InvokeAsync(StateHasChanged);
    }
}
