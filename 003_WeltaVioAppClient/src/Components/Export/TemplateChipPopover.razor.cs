/*
 * Shows a chip button with the open template's name and an unsaved-changes dot. Clicking the chip
 * toggles a popover that offers Update or a built-in hint, Save as a new template, and Undo. The
 * open state is private: Toggle flips it and records the template Id it was opened for, and
 * OnParametersSet closes it when the parent passes a template with a different Id. Each popover
 * action closes it before invoking the parent's callback. An optional ICaptureReadinessSignal,
 * looked up once at initialization, is signalled each time the popover opens.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Work-surface template chip + popover. One control for saving, saving as new,
/// and undoing changes to the open template.
/// </summary>
public class TemplateChipPopover : ComponentBase
{
    /// <summary>
    /// Shown at the top of the popover only while IsDirty is true.
    /// </summary>
    internal const string DirtyReassuranceCopy =
        "Your changes are already applied to this PDF — you don't have to save anything.";

    /// <summary>
    /// Shown instead of the Update button when the template is built-in.
    /// </summary>
    internal const string BuiltInSaveHintCopy =
        "This is one of our templates, so it stays as it is. Save your version as a new template to keep it.";

    /// <summary>
    /// Popover visibility; changed only by Toggle and Close.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Stays null when no ICaptureReadinessSignal is registered; every use checks for that.
    /// </summary>
    private ICaptureReadinessSignal? _captureReadiness;
    /// <summary>
    /// Id of the template the popover was opened for, or null while closed; OnParametersSet
    /// compares it with the incoming Template.
    /// </summary>
    private Guid? _openedFor;

    /// <summary>
    /// Injecting the provider instead of the signal lets the component work without a registered
    /// signal, since a required [Inject] of an unregistered service throws.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Parameter, EditorRequired]
    public ExportTemplate? Template { get; set; }

    [Parameter]
    public bool IsDirty { get; set; }

    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnSaveAsNew { get; set; }

    [Parameter]
    public EventCallback OnUndoChanges { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var template = Template;
        if (template is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-template-chip-host");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "export-template-chip " + (IsDirty ? "export-template-chip--dirty" : string.Empty));
        builder.AddAttribute(5, "data-testid", "export-template-chip");
        builder.AddAttribute(6, "aria-haspopup", "true");
        // Mirrors _open so assistive technology knows whether the popover is showing.
        builder.AddAttribute(7, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(8, "title", "Template options");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // Fixed label markup; the template name that follows goes through AddContent and is
        // encoded.
        builder.AddMarkupContent(10, "<span class=\"export-template-chip-label\">Template</span>");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "export-template-chip-name");
        builder.AddContent(13, template.Name);
        builder.CloseElement();

        if (IsDirty)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "export-template-chip-dirty");
            builder.AddAttribute(16, "data-testid", "export-template-chip-dirty");
            builder.AddMarkupContent(17, "<span class=\"export-template-chip-dot\" aria-hidden=\"true\"></span>");
            builder.AddMarkupContent(18, "<span class=\"export-visually-hidden\">Unsaved changes</span>");
            builder.CloseElement();
        }

        builder.CloseElement();

        // The popover is a sibling of the chip inside the host div and exists in the DOM only
        // while open.
        if (_open)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "export-template-chip-popover");
            builder.AddAttribute(21, "data-testid", "export-template-chip-popover");
            builder.AddAttribute(22, "role", "group");
            builder.AddAttribute(23, "aria-label", "Template options");

            if (IsDirty)
            {
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "export-template-chip-reassurance");
                builder.AddAttribute(26, "data-testid", "export-template-dirty-reassurance");
                builder.AddContent(27, DirtyReassuranceCopy);
                builder.CloseElement();
            }

            if (!template.IsBuiltIn)
            {
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "class", "export-template-chip-action");
                builder.AddAttribute(31, "data-testid", "export-template-chip-save");
                // Update is disabled when there is nothing unsaved to write back.
                builder.AddAttribute(32, "disabled", !IsDirty);
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddMarkupContent(34, "Update ");
                builder.AddContent(35, template.Name);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(36, "p");
                builder.AddAttribute(37, "class", "export-template-chip-hint");
                builder.AddAttribute(38, "data-testid", "export-template-chip-builtin-save-hint");
                builder.AddContent(39, BuiltInSaveHintCopy);
                builder.CloseElement();
            }

            // Save as new has no disabled state and is offered for built-in and user templates
            // alike.
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "export-template-chip-action");
            builder.AddAttribute(43, "data-testid", "export-template-chip-save-as-new");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsNewAsync));
            builder.AddMarkupContent(45, "Save as a new template");
            builder.CloseElement();

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "export-template-chip-action");
            builder.AddAttribute(50, "data-testid", "export-template-chip-undo");
            builder.AddAttribute(51, "disabled", !IsDirty);
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoAsync));
            builder.AddMarkupContent(53, "Undo my changes");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // GetService returns null for an unregistered type, and the as cast keeps the field
        // nullable instead of throwing.
        _captureReadiness = ServiceProvider.GetService(typeof(ICaptureReadinessSignal))
            as ICaptureReadinessSignal;
    }

    protected override void OnParametersSet()
    {
        // For example, if the popover was opened for template A and the parent now passes template
        // B, the Ids differ and the popover closes. A null Template also differs from A's Id and
        // closes it, while a re-render with A itself keeps it open.
        if (_open && Template?.Id != _openedFor)
        {
            Close();
        }
    }

    private void Toggle()
    {
        _open = !_open;
        // Records the Id only when opening, so closing through Toggle leaves _openedFor null just
        // as Close does.
        _openedFor = _open ? Template?.Id : null;

        if (_open && _captureReadiness is not null)
        {
            // Fire-and-forget: the ValueTask is turned into a discarded Task, so Toggle does not
            // wait for it and its outcome is not observed here; closing never signals.
            _ = _captureReadiness.SignalReadyAsync().AsTask();
        }
    }

    private void Close()
    {
        _open = false;
        _openedFor = null;
    }

    private async Task SaveAsync()
    {
        // Closing first means the state is already closed while the parent's handler runs and on
        // the render that follows it.
        Close();
        await OnSave.InvokeAsync();
    }

    private async Task SaveAsNewAsync()
    {
        Close();
        await OnSaveAsNew.InvokeAsync();
    }

    private async Task UndoAsync()
    {
        Close();
        await OnUndoChanges.InvokeAsync();
    }
}
