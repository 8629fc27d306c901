/*
 * Renders the action row for the open export template in one of two modes chosen by IsNaming. The
 * naming mode shows a text input with Save and Cancel; the normal mode shows Make default, an
 * Update button or a built-in hint, Save as New, Undo, and Delete for user templates. The
 * component keeps no state of its own, so every button raises a parent callback. The name input is
 * two-way bound through NewTemplateName and NewTemplateNameChanged, so the parent must pass each
 * typed value back in for the input and the Save button's enabled state to follow. Nothing renders
 * while Template is null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>Bare-element template actions row for the export template currently open.</summary>
public class TemplateActions : ComponentBase
{
    /// <summary>
    /// Required by the editor, but a null value is still handled: BuildRenderTree then emits no
    /// element at all.
    /// </summary>
    [Parameter, EditorRequired]
    public ExportTemplate? Template { get; set; }

    [Parameter]
    public bool IsDirty { get; set; }

    [Parameter]
    public bool IsCurrentlyDefault { get; set; }

    /// <summary>
    /// When true, the naming input and its Save and Cancel buttons replace the whole normal row;
    /// this component only reads the flag and never changes it.
    /// </summary>
    [Parameter]
    public bool IsNaming { get; set; }

    /// <summary>
    /// Raised on every keystroke with the input's current text; CanConfirmNaming reads
    /// NewTemplateName, so it keeps judging the old value until the parent writes the new one back.
    /// </summary>
    [Parameter]
    public EventCallback<string> NewTemplateNameChanged { get; set; }

    /// <summary>Current value of the inline New-name input (two-way via NewTemplateNameChanged).</summary>
    [Parameter]
    public string NewTemplateName { get; set; } = string.Empty;

    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnSaveAsNew { get; set; }

    [Parameter]
    public EventCallback OnConfirmSaveAsNew { get; set; }

    [Parameter]
    public EventCallback OnCancelSaveAsNew { get; set; }

    [Parameter]
    public EventCallback OnUndoChanges { get; set; }

    [Parameter]
    public EventCallback OnDelete { get; set; }

    [Parameter]
    public EventCallback OnSetAsDefault { get; set; }

    /// <summary>
    /// Both conditions must hold, and the property pattern also yields false when Template is null;
    /// for example IsDirty true with IsBuiltIn true gives false.
    /// </summary>
    private bool CanSave => IsDirty && Template is { IsBuiltIn: false };

    /// <summary>
    /// A name of only spaces, such as "   ", keeps the confirm button disabled just like an empty
    /// one.
    /// </summary>
    private bool CanConfirmNaming => !string.IsNullOrWhiteSpace(NewTemplateName);

    private string SaveTitle => IsDirty
        ? "Save changes to this template"
        : "No unsaved changes";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Template is null)
        {
            return;
        }

        // Sequence numbers are hard-coded and must stay unique and fixed for each element across
        // both branches, because the diff matches elements by them; new elements need fresh
        // numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-template-actions");
        builder.AddAttribute(2, "data-testid", "export-template-actions");

        if (IsNaming)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "export-template-naming");
            builder.AddAttribute(5, "data-testid", "export-template-naming");

            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "text");
            builder.AddAttribute(8, "class", "export-template-name-input");
            builder.AddAttribute(9, "data-testid", "export-template-name-input");
            builder.AddAttribute(10, "aria-label", "New template name");
            builder.AddAttribute(11, "value", NewTemplateName);
            // Bound to oninput rather than onchange, so the parent gets each keystroke instead of
            // only the value on blur.
            builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnNameInput));
            builder.CloseElement();

            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "btn btn-sm btn-primary export-template-action");
            builder.AddAttribute(17, "data-testid", "export-template-naming-confirm");
            // Blazor omits a boolean attribute when its value is false, so the button is only
            // disabled while CanConfirmNaming is false.
            builder.AddAttribute(18, "disabled", !CanConfirmNaming);
            // Wraps the parent's parameterless callback; the click's MouseEventArgs are not passed
            // on.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirmSaveAsNew));
            builder.AddMarkupContent(20, "Save");
            builder.CloseElement();

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "btn btn-sm export-template-action");
            builder.AddAttribute(25, "data-testid", "export-template-naming-cancel");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelSaveAsNew));
            builder.AddMarkupContent(27, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "btn btn-sm export-template-action "
                + (IsCurrentlyDefault ? "btn-primary export-template-action--active" : string.Empty));
            builder.AddAttribute(31, "data-testid", "export-template-set-default");
            builder.AddAttribute(32, "aria-pressed", IsCurrentlyDefault ? "true" : "false");
            builder.AddAttribute(33, "title", IsCurrentlyDefault
                ? "This is the default template"
                : "Make this the default template");
            // Disabled while this template is already the default, so OnSetAsDefault can only fire
            // for a template that is not the default.
            builder.AddAttribute(34, "disabled", IsCurrentlyDefault);
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSetAsDefault));
            builder.AddMarkupContent(36, "Make default");
            builder.CloseElement();

            // Built-in templates cannot be updated in place, so a hint span takes the Update
            // button's place in the row.
            if (!Template.IsBuiltIn)
            {
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "class", "btn btn-sm export-template-action");
                builder.AddAttribute(40, "data-testid", "export-template-save");
                builder.AddAttribute(41, "title", SaveTitle);
                builder.AddAttribute(42, "disabled", !CanSave);
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
                builder.AddMarkupContent(44, "Update ");
                // The template name goes through AddContent, so it is rendered as encoded text,
                // not as markup.
                builder.AddContent(45, Template.Name);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "export-template-action-hint");
                builder.AddAttribute(48, "data-testid", "export-template-builtin-save-hint");
                builder.AddMarkupContent(49, "Save your version as a new template");
                builder.CloseElement();
            }

            // Save as New has no disabled state and appears for built-in and user templates alike.
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "btn btn-sm export-template-action");
            builder.AddAttribute(53, "data-testid", "export-template-save-as-new");
            builder.AddAttribute(54, "title", "Save these settings as a new template");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveAsNew));
            builder.AddMarkupContent(56, "Save as New");
            builder.CloseElement();

            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "btn btn-sm export-template-action");
            builder.AddAttribute(60, "data-testid", "export-template-undo-changes");
            builder.AddAttribute(61, "title", IsDirty
                ? "Put this template back the way it was"
                : "No changes to undo");
            builder.AddAttribute(62, "disabled", !IsDirty);
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUndoChanges));
            builder.AddMarkupContent(64, "Undo my changes");
            builder.CloseElement();

            // Delete is offered only for templates that are not built-in.
            if (!Template.IsBuiltIn)
            {
                builder.OpenElement(65, "button");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "class", "btn btn-sm export-template-action export-template-action--danger");
                builder.AddAttribute(68, "data-testid", "export-template-delete");
                builder.AddAttribute(69, "title", "Permanently delete this template");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDelete));
                builder.AddMarkupContent(71, "Delete");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private async Task OnNameInput(ChangeEventArgs args)
    {
        // A null input value becomes an empty string, so the parent always receives a non-null
        // name.
        await NewTemplateNameChanged.InvokeAsync(args.Value?.ToString() ?? string.Empty);
    }
}
