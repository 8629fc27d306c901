namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings panel for entitlement overrides; this build renders only a notice that they are
/// not available.
/// </summary>
public class EntitlementOverrides : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(
        Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder
    )
    {
        // The whole body is emitted as one fragment at sequence 0. Its own sequence numbers are
        // scoped inside that fragment.
        __builder.AddContent(0, Body);
    }

    /// <summary>
    /// A RenderFragment is a delegate, so each render builds this markup again. The parameter name
    /// shadows the builder passed to BuildRenderTree.
    /// </summary>
    private Microsoft.AspNetCore.Components.RenderFragment Body =>
        __builder =>
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "settings-entitlement-overrides");
            __builder.OpenElement(2, "p");
            __builder.AddContent(3, "Entitlement overrides are not available in this build.");
            __builder.CloseElement();
            __builder.CloseElement();
        };
}
