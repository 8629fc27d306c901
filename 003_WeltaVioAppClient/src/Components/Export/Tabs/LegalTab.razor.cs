using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export.Tabs;

/// <summary>
/// Legal tab of the Export template editor.
///
/// Hosts the legal artifacts panel, forwarding the template, its change callback and the
/// lock / matter-binding options. Every change persists via <see cref="TemplateChanged"/>.
/// </summary>
public class LegalTab : ComponentBase
{
    /// <summary>
    /// Current template — owned by the parent editor. We pass it on and raise
    /// <see cref="TemplateChanged"/> so the parent persists.
    /// </summary>
    [Parameter, EditorRequired]
    public ExportTemplate Template { get; set; } = null!;

    /// <summary>Fired after every mutation so the parent editor can persist (the live localStorage draft).</summary>
    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// Optional explicit lock-state override, forwarded to the legal artifacts panel. Null (the
    /// default) leaves the lock state to that panel.
    /// </summary>
    [Parameter]
    public bool? LockedOverride { get; set; }

    /// <summary>
    /// Whether the Bind Matter Metadata control is enabled. Defaults to true; callers that need
    /// a disabled control must set this explicitly.
    /// </summary>
    [Parameter]
    public bool BindMatterMetadataEnabled { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-editor-tab-body export-editor-legal");
        builder.AddAttribute(2, "data-testid", "export-editor-legal");
        // The panel receives the same template instance and callback, so its edits mutate the
        // parent's template directly. No copy is made here.
        builder.OpenComponent<LegalArtifacts>(3);
        builder.AddComponentParameter(4, "Template", Template);
        // Forwarded unchanged. This tab adds no handling of its own, so persistence depends
        // entirely on the panel raising this callback.
        builder.AddComponentParameter(5, "TemplateChanged", TemplateChanged);
        // Null is passed through as it is, so the panel can tell "no override" apart from an
        // explicit false.
        builder.AddComponentParameter(6, "LockedOverride", LockedOverride);
        // Forwarded on every render. The value defaults to true, so a parent that never sets it
        // leaves the control enabled.
        builder.AddComponentParameter(7, "BindMatterMetadataEnabled", BindMatterMetadataEnabled);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
