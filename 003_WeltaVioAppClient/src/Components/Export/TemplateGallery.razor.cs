/*
 * Loads export templates through IExportClient and shows them as a keyboard-selectable listbox of
 * cards. Above the list sits a TemplateChipPopover for ActiveTemplate, fed this component's own
 * IsDirty and action callbacks. Rendering moves through three states: loading until the first
 * ReloadAsync completes, an empty message when the list has no entries, and otherwise one card per
 * template. A card counts as selected when its Id string matches SelectedTemplateId ignoring case.
 * Clicking a card, or pressing Enter or Space on it, sets that Id here and raises
 * TemplateSelected. ReloadAsync is public so a holder of the component can refresh the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services.Export;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Combined template gallery + work-surface controls.
/// </summary>
public class TemplateGallery : ComponentBase
{
    /// <summary>
    /// Starts empty with _loading true, so the first render shows the loading message instead of
    /// the empty one.
    /// </summary>
    private IReadOnlyList<ExportTemplate> _templates = Array.Empty<ExportTemplate>();
    private bool _loading = true;

    [Inject]
    private IExportClient ExportClient { get; set; } = default!;

    [Parameter]
    public string? SelectedTemplateId { get; set; }

    [Parameter]
    public EventCallback<ExportTemplate> TemplateSelected { get; set; }

    [Parameter]
    public ExportTemplate? ActiveTemplate { get; set; }

    [Parameter]
    public bool IsDirty { get; set; }

    [Parameter]
    public EventCallback OnSave { get; set; }

    [Parameter]
    public EventCallback OnSaveAsNew { get; set; }

    [Parameter]
    public EventCallback OnUndoChanges { get; set; }

    /// <summary>
    /// Builds a new array on every access, with null names mapped to empty strings.
    /// </summary>
    public IReadOnlyList<string> TemplateNames => _templates.Select(t => t.Name ?? string.Empty).ToArray();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-template-gallery");
        builder.AddAttribute(2, "data-testid", "export-template-gallery");

        // The chip stays visible in every state, including while loading; it renders nothing
        // itself when ActiveTemplate is null.
        builder.OpenComponent<TemplateChipPopover>(3);
        builder.AddComponentParameter(4, nameof(TemplateChipPopover.Template), ActiveTemplate);
        builder.AddComponentParameter(5, nameof(TemplateChipPopover.IsDirty), IsDirty);
        builder.AddComponentParameter(6, nameof(TemplateChipPopover.OnSave), EventCallback.Factory.Create(this, OnSave));
        builder.AddComponentParameter(7, nameof(TemplateChipPopover.OnSaveAsNew), EventCallback.Factory.Create(this, OnSaveAsNew));
        builder.AddComponentParameter(8, nameof(TemplateChipPopover.OnUndoChanges), EventCallback.Factory.Create(this, OnUndoChanges));
        builder.CloseComponent();

        // Loading is checked first, so an empty _templates before the first load still shows the
        // loading text.
        if (_loading)
        {
            builder.AddMarkupContent(9,
                "<div class=\"export-gallery-loading\" data-testid=\"export-gallery-loading\">Loading templates…</div>");
        }
        else if (_templates.Count == 0)
        {
            builder.AddMarkupContent(10,
                "<div class=\"export-gallery-empty\" data-testid=\"export-gallery-empty\">No export templates available.</div>");
        }
        else
        {
            builder.OpenElement(11, "ul");
            builder.AddAttribute(12, "class", "export-gallery-list");
            builder.AddAttribute(13, "role", "listbox");
            builder.AddAttribute(14, "aria-label", "Export templates");

            // The loop reuses sequence numbers 15 to 33 for every card and sets no key, so cards
            // are matched by position when the list re-renders.
            foreach (var template in _templates)
            {
                var selected = IsSelected(template);

                builder.OpenElement(15, "li");
                builder.AddAttribute(16, "class", "export-gallery-card " + (selected ? "export-gallery-card--selected" : string.Empty));
                builder.AddAttribute(17, "data-testid", "export-gallery-card");
                builder.AddAttribute(18, "role", "option");
                builder.AddAttribute(19, "tabindex", "0");
                builder.AddAttribute(20, "aria-selected", selected ? "true" : "false");
                builder.AddAttribute(21, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(template)));
                builder.AddAttribute(22, "onkeydown",
                    EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnCardKeyAsync(e, template)));

                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "export-gallery-name");
                builder.AddAttribute(25, "data-testid", "export-gallery-name");
                builder.AddContent(26, template.Name);
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(template.Category))
                {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "export-gallery-category");
                    builder.AddContent(29, template.Category);
                    builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(template.Description))
                {
                    builder.OpenElement(30, "span");
                    builder.AddAttribute(31, "class", "export-gallery-description");
                    builder.AddContent(32, template.Description);
                    builder.CloseElement();
                }

                // Adds a badge when the template turns on any of the options HasProArtifacts
                // checks.
                if (HasProArtifacts(template))
                {
                    builder.AddMarkupContent(33,
                        "<span class=\"export-gallery-legal\" data-testid=\"export-gallery-legal\">Legal / forensic</span>");
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override Task OnInitializedAsync() => ReloadAsync();

    public async Task ReloadAsync()
    {
        var templates = await ExportClient.ListTemplatesAsync();
        // The list is swapped in and _loading cleared only after the client returns;
        // StateHasChanged re-renders when a holder calls ReloadAsync from outside the lifecycle
        // methods.
        _templates = templates;
        _loading = false;
        StateHasChanged();
    }

    private bool IsSelected(ExportTemplate template) =>
        string.Equals(template.Id.ToString(), SelectedTemplateId, StringComparison.OrdinalIgnoreCase);

    private async Task SelectAsync(ExportTemplate template)
    {
        // Writing the parameter locally moves the highlight at once; the next parameter set from
        // the parent overwrites it.
        SelectedTemplateId = template.Id.ToString();
        await TemplateSelected.InvokeAsync(template);
    }

    private async Task OnCardKeyAsync(KeyboardEventArgs args, ExportTemplate template)
    {
        // " " is the Space key's value, so Space and Enter select the focused card, matching a
        // click.
        if (args.Key is "Enter" or " ")
        {
            await SelectAsync(template);
        }
    }

    /// <summary>
    /// ManifestMode counts whenever it is not None, alongside the five boolean options.
    /// </summary>
    private static bool HasProArtifacts(ExportTemplate t) =>
        t.BatesNumbering ||
        t.OutputFormatPdfA ||
        t.IncludeAffidavitCoverPage ||
        t.IncludeMetadataCsv ||
        t.IncludeFullResAttachments ||
        t.ManifestMode != ManifestMode.None;
}
