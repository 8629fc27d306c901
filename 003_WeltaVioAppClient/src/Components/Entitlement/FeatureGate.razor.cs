using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Entitlement;

/// <summary>
/// Gates any panel on a named feature: renders the children for an entitled
/// account and the locked content otherwise. Updates when the entitlement
/// state changes.
/// </summary>
public partial class FeatureGate : ComponentBase, IDisposable
{
    [Inject] private IEntitlementService Entitlement { get; set; } = default!;

    /// <summary>
    /// The feature this gate passes through.
    /// </summary>
    [Parameter, EditorRequired]
    public WebFeature Feature { get; set; }

    /// <summary>
    /// Rendered for an entitled account.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Rendered for a locked account. When omitted the gate contributes no
    /// markup.
    /// </summary>
    [Parameter]
    public RenderFragment? Locked { get; set; }

    /// <summary>
    /// The entitlement service is shared and can change after first render, so the gate subscribes
    /// to re-evaluate IsFeatureEnabled.
    /// </summary>
    protected override void OnInitialized()
    {
        Entitlement.Changed += OnEntitlementChanged;
    }

    /// <summary>
    /// Marshalled through InvokeAsync because Changed may be raised outside the renderer's context.
    /// </summary>
    private void OnEntitlementChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without unsubscribing, the service would keep a reference to this gate and call
        // StateHasChanged on it after disposal.
        Entitlement.Changed -= OnEntitlementChanged;
    }
}
