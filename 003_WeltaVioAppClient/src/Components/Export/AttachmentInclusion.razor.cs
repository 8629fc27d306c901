using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The attachment toggles of the export template: inline image thumbnails,
/// full-resolution attachment files, an attachment list and per-attachment locators.
///
/// All toggles read their checkbox through <see cref="TemplateFieldEvents.ToBool"/>
/// and write through <see cref="Set"/>, which mutates the template and then raises
/// <see cref="TemplateChanged"/>. The full-resolution and list toggles go through
/// <see cref="SetGated"/> and render disabled with a lock glyph when not allowed.
/// </summary>
public class AttachmentInclusion : ComponentBase
{
    /// <summary>
    /// The edited template — mutated in place and announced through
    /// <see cref="TemplateChanged"/>; the caller owns when it persists.
    /// </summary>
    [Parameter, EditorRequired]
    public ExportTemplate Template { get; set; } = null!;

    /// <summary>Two-way handoff raised after <see cref="Template"/> changes.</summary>
    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// Whether the caller's entitlements allow enabling the attachment list. When
    /// <c>false</c> the checkbox renders disabled (its stored state still visible)
    /// with a lock glyph and the
    /// "Attachments — Included with Legal Export Pack" banner. Default <c>false</c> —
    /// fail-closed.
    /// </summary>
    [Parameter]
    public bool MetadataCsvEnabled { get; set; }

    /// <summary>
    /// Whether the caller's entitlements allow
    /// "Include full-resolution attachment files". The toggle gates on this
    /// <b>only</b> and never on <see cref="MetadataCsvEnabled"/>. Default <c>false</c> —
    /// fail-closed, so the toggle renders disabled with a lock glyph.
    /// </summary>
    [Parameter]
    public bool FullResAttachmentBundleEnabled { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, not per render, so each toggle keeps its own
    /// numbers whether or not the banner or lock glyphs are emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-attachment-inclusion");
        builder.AddAttribute(2, "data-testid", "export-attachment-inclusion");
        builder.AddMarkupContent(3, "<span class=\"export-field-label\">Attachments</span>");

        // The banner follows MetadataCsvEnabled alone, so it can be shown while the
        // full-resolution toggle is enabled, and hidden while that toggle is locked.
        if (!MetadataCsvEnabled)
        {
            builder.AddMarkupContent(4, "<div class=\"export-lep-banner\" data-testid=\"export-attach-lep-banner\"><span class=\"export-lock-glyph\" aria-hidden=\"true\">&#x1F512;</span>\r\n            <span>Attachments — Included with Legal Export Pack</span></div>");
        }

        // Inline thumbnails.
        builder.OpenElement(5, "label");
        builder.AddAttribute(6, "class", "export-toggle");
        builder.AddAttribute(7, "data-testid", "export-attach-thumbnails");
        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "type", "checkbox");
        builder.AddAttribute(10, "checked", Template.EmbedImageThumbnails);
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => Set(t => t.EmbedImageThumbnails = ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");
        builder.AddMarkupContent(13, "<span>Embed inline image thumbnails</span>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    ");

        // Full-resolution attachment files.
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "export-toggle");
        builder.AddAttribute(17, "data-testid", "export-attach-links");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "checkbox");
        // The disabled attribute only stops the browser; SetGated repeats the same check in the
        // handler, so a change event that still arrives leaves the template untouched.
        builder.AddAttribute(20, "disabled", !FullResAttachmentBundleEnabled);
        // The stored value is still rendered when locked, so a template saved on a richer plan
        // shows its setting but cannot be changed here.
        builder.AddAttribute(21, "checked", Template.IncludeFullResAttachments);
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => SetGated(FullResAttachmentBundleEnabled, t => t.IncludeFullResAttachments = ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n        ");
        builder.AddMarkupContent(24, "<span>Include full-resolution attachment files (hyperlinked from the PDF)</span>");
        if (!FullResAttachmentBundleEnabled)
        {
            builder.AddMarkupContent(25, "<span class=\"export-lock-glyph\" aria-hidden=\"true\">&#x1F512;</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        // Attachment list.
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "export-toggle");
        builder.AddAttribute(29, "data-testid", "export-attach-list");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "checkbox");
        // Gated on MetadataCsvEnabled, not on FullResAttachmentBundleEnabled; the two entitlements
        // are independent.
        builder.AddAttribute(32, "disabled", !MetadataCsvEnabled);
        builder.AddAttribute(33, "checked", Template.IncludeAttachmentList);
        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => SetGated(MetadataCsvEnabled, t => t.IncludeAttachmentList = ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n        ");
        builder.AddMarkupContent(36, "<span>Include an attachment list</span>");
        if (!MetadataCsvEnabled)
        {
            builder.AddMarkupContent(37, "<span class=\"export-lock-glyph\" aria-hidden=\"true\">&#x1F512;</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n    ");

        // Per-attachment locators.
        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "export-toggle");
        builder.AddAttribute(41, "data-testid", "export-attach-locators");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "type", "checkbox");
        builder.AddAttribute(44, "checked", Template.ShowAttachmentLocators);
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => Set(t => t.ShowAttachmentLocators = ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n        ");
        builder.AddMarkupContent(47, "<span>Show per-attachment locators (e.g. [001]) for citation</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The template is mutated before the callback fires, so the parent always sees the new value
    /// when TemplateChanged runs. With no callback bound the change stays in the shared instance
    /// without notice.
    /// </summary>
    private async Task Set(Action<ExportTemplate> mutate)
    {
        mutate(Template);
        await TemplateChanged.InvokeAsync();
    }

    /// <summary>
    /// Gated <see cref="Set"/> for the entitlement-gated toggles: a no-op unless
    /// <paramref name="enabled"/> is <c>true</c>.
    /// </summary>
    private Task SetGated(bool enabled, Action<ExportTemplate> mutate)
        => enabled ? Set(mutate) : Task.CompletedTask;

    /// <summary>
    /// Any non-bool or missing value reads as false, which unchecks the option.
    /// </summary>
    private static bool ToBool(ChangeEventArgs e) => TemplateFieldEvents.ToBool(e);
}
