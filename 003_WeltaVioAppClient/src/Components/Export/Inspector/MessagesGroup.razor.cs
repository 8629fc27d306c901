/*
 * Renders the Messages tab of the export inspector as a column of checkboxes, each tied to one
 * boolean on the ExportTemplate passed in by the parent. AddToggle builds each label, checkbox and
 * caption, and its change handler hands a setter lambda to Set. Set writes the new value into the
 * same Template instance in place and then raises TemplateChanged. The parent therefore receives
 * no value through the callback, only a signal that the object it owns was modified.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export.Inspector;

public class MessagesGroup : ComponentBase
{
    /// <summary>
    /// EditorRequired plus default! means the code assumes the parent always supplies a template.
    /// Rendering without one would throw at the first Template access.
    /// </summary>
    [Parameter, EditorRequired]
    public ExportTemplate Template { get; set; } = default!;

    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-editor-tab-body export-editor-messages");
        builder.AddAttribute(2, "data-testid", "export-editor-messages");
        builder.AddMarkupContent(3,
            "<p class=\"export-inspector-note\" data-testid=\"export-messages-scope-note\">" +
            "Date range and output format are set above the preview.</p>");

        // Each toggle takes its own outer sequence number, 4 through 9. Because AddToggle wraps
        // its content in a region, the inner numbers 0–8 can repeat across all six toggles without
        // colliding.
        AddToggle(builder, 4, "export-content-deleted", "Deleted messages",
            Template.IncludeDeletedMessages, (t, value) => t.IncludeDeletedMessages = value);
        AddToggle(builder, 5, "export-content-unsent", "Unsent messages",
            Template.IncludeUnsentMessages, (t, value) => t.IncludeUnsentMessages = value);
        AddToggle(builder, 6, "export-content-edit-history", "Edit history",
            Template.IncludeEditHistory, (t, value) => t.IncludeEditHistory = value);
        AddToggle(builder, 7, "export-content-summary", "Summary block",
            Template.SummaryBlock, (t, value) => t.SummaryBlock = value);
        AddToggle(builder, 8, "export-content-message-index", "Message index numbers",
            Template.IncludeMessageIndex, (t, value) => t.IncludeMessageIndex = value);
        AddToggle(builder, 9, "export-content-service-badge", "Service badge (iMessage / SMS)",
            Template.IncludeServiceBadge, (t, value) => t.IncludeServiceBadge = value);

        builder.CloseElement();
    }

    private void AddToggle(
        RenderTreeBuilder builder,
        int sequence,
        string testId,
        string caption,
        bool isChecked,
        Action<ExportTemplate, bool> apply)
    {
        // The region gives this toggle its own sequence-number scope, which is what lets a helper
        // called several times use fixed literals inside.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "export-toggle");
        builder.AddAttribute(2, "data-testid", testId);

        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        // The checkbox reflects the template value at render time. After Set mutates the template
        // and the component re-renders, the checkbox shows the new value.
        builder.AddAttribute(5, "checked", isChecked);
        // The lambda closes over apply, so each checkbox writes only its own field. The bool
        // produced by TemplateFieldEvents.ToBool from the change event is the value applied.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => Set(t => apply(t, TemplateFieldEvents.ToBool(e)))));
        builder.CloseElement();

        builder.OpenElement(7, "span");
        builder.AddContent(8, caption);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The mutation happens before the callback, so the parent already sees the changed field when
    /// TemplateChanged runs. InvokeAsync on an unbound EventCallback completes without doing
    /// anything.
    /// </summary>
    private async Task Set(System.Action<ExportTemplate> mutate)
    {
        mutate(Template);
        await TemplateChanged.InvokeAsync();
    }
}
