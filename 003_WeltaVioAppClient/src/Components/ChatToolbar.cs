using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Controls;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// Chat-pane action strip: an optional Timestamps toggle, the
/// Export button and the message template selector.
///
/// When a search is applied, the bar gains a banner line below
/// the toolbar reading <c>N of M results</c> so the
/// user has a persistent indicator of the active filter and the
/// count.  The banner is hidden when no search is active.
/// </summary>
public class ChatToolbar : ComponentBase, IDisposable
{
    [Inject] private IServiceProvider ServiceProvider { get; set; }
    [Inject] private IEntitlementService Entitlement { get; set; }
    [Inject] private IChatHeaderState HeaderState { get; set; }

    /// <summary>
    /// Visibility of the individually toggleable controls
    /// (Timestamps).  Re-renders the toolbar when the value changes.
    /// </summary>
    private PaneToggleVisibility _paneToggles;

    /// <summary>
    /// Falls back to true until the pane-toggle watcher exists, so the Timestamps toggle renders on
    /// the first pass before OnInitializedAsync has created it.
    /// </summary>
    private bool ShowTimestampsToggle =>
        _paneToggles?.ShowDateTime ?? true;

    /// <summary>
    /// Sequence numbers are fixed per source position, so the diff can match elements across
    /// renders. Reusing or renumbering them in conditional branches makes Blazor rebuild or
    /// mismatch those subtrees.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-toolbar");
        builder.AddAttribute(2, "data-testid", "chat-toolbar");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "chat-toolbar-controls");

        if (ShowTimestampsToggle)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "chat-toolbar-group chat-toolbar-toggle");
            builder.AddAttribute(7, "data-testid", "chat-toolbar-timestamps");
            builder.OpenComponent<ToggleButtonControl>(8);
            // Reads the shared header state on every render. The toggle mirrors HeaderState and
            // keeps no copy of its own.
            builder.AddComponentParameter(9, "On", HeaderState.TimestampsVisible);
            builder.AddComponentParameter(10, "OnChanged",
                EventCallback.Factory.Create<bool>(this, OnTimestampsChanged));
            builder.AddComponentParameter(11, "Label", "Timestamps");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "chat-toolbar-group chat-toolbar-export-group");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "chat-toolbar-export");
        builder.AddAttribute(17, "data-testid", "chat-toolbar-export");
        builder.AddAttribute(18, "title", "Export…");
        builder.AddAttribute(19, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnExportClicked));
        // Static markup for the icon, so the renderer skips diffing the SVG's inner nodes.
        builder.AddMarkupContent(20,
            "<svg class=\"chat-toolbar-export-icon\" viewBox=\"0 0 24 24\" width=\"13\" height=\"13\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\">"
            + "<path d=\"M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z\"></path>"
            + "<path d=\"M14 3v5h5\"></path></svg>");
        builder.AddMarkupContent(21, "<span class=\"chat-toolbar-export-label\">Export…</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "chat-toolbar-group chat-toolbar-template");
        builder.AddAttribute(25, "data-testid", "chat-toolbar-template");
        builder.AddMarkupContent(26, "<label class=\"chat-toolbar-template-label\">Template:</label>");
        builder.OpenComponent<StyledDropdown<string>>(27);
        builder.AddComponentParameter(28, "Options", TemplateOptions);
        builder.AddComponentParameter(29, "Value", SelectedTemplateValue);
        builder.AddComponentParameter(30, "ValueChanged",
            EventCallback.Factory.Create<string>(this, OnTemplateChanged));
        builder.AddComponentParameter(31, "AriaLabel", "Template");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The search banner sits outside the controls div, so it renders as a separate line below
        // the toolbar rather than inline with the buttons.
        if (ShowSearchResultsBanner)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "chat-toolbar-banner chat-toolbar-search-banner");
            builder.AddAttribute(34, "role", "status");
            builder.AddAttribute(35, "data-testid", "chat-toolbar-search-banner");
            builder.AddContent(36, SearchResultsText);
            builder.CloseElement();
        }

        // Both flags must hold. A parent that sets ShowAutoRedactBanner still gets no banner
        // unless the Redaction entitlement is enabled.
        if (ShowAutoRedactBanner && IsRedactionUnlocked)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "chat-toolbar-banner chat-toolbar-autoredact-banner");
            builder.AddAttribute(39, "role", "status");
            builder.AddAttribute(40, "data-testid", "chat-toolbar-autoredact-banner");
            builder.AddContent(41, AutoRedactText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The callback goes through InvokeAsync because visibility changes may arrive off the
        // renderer's sync context. Calling StateHasChanged directly from there would throw.
        _paneToggles = new PaneToggleVisibility(
            ServiceProvider, () => InvokeAsync(StateHasChanged));
        // Runs after _paneToggles is assigned, so a render or Dispose that happens while
        // StartAsync is pending sees the instance.
        await _paneToggles.StartAsync();
    }

    /// <summary>
    /// Null-conditional because Dispose can run before OnInitializedAsync has created the watcher.
    /// </summary>
    public void Dispose() => _paneToggles?.Dispose();

    /// <summary>Fires when the user clicks the Export button.
    /// Parent opens the modal.</summary>
    [Parameter] public EventCallback OnExport { get; set; }

    /// <summary>Message templates available for message-level
    /// export. Renders as the "Template:" dropdown.</summary>
    [Parameter] public IReadOnlyList<ExportTemplate> Templates { get; set; }
        = Array.Empty<ExportTemplate>();

    /// <summary>Fires when the user selects a template from the
    /// dropdown.  Empty string clears the selection.</summary>
    [Parameter] public EventCallback<string> OnTemplateSelected { get; set; }

    /// <summary>Gates the persistent "N of M results" banner
    /// rendered below the toolbar.  Hidden when no
    /// search is active.</summary>
    [Parameter] public bool ShowSearchResultsBanner { get; set; }

    /// <summary>Banner text — typically
    /// <c>"N of M results"</c>.</summary>
    [Parameter] public string SearchResultsText { get; set; }

    /// <summary>Gates the persistent "N messages redacted" banner.
    /// The banner only shows when the Redaction
    /// feature is unlocked as well.</summary>
    [Parameter] public bool ShowAutoRedactBanner { get; set; }

    /// <summary>Banner text — typically
    /// <c>"N messages redacted"</c>.</summary>
    [Parameter] public string AutoRedactText { get; set; }

    /// <summary>
    /// True when the user has the Redaction feature unlocked.  The
    /// auto-redaction banner is rendered only in that case.
    /// </summary>
    private bool IsRedactionUnlocked =>
        Entitlement.IsFeatureEnabled(WebFeature.Redaction);

    /// <summary>Dropdown options for the template selector —
    /// each template's id (as string) and name (as label).
    /// The id is mapped to a string here and handed back as a
    /// string in <see cref="OnTemplateChanged"/>.</summary>
    private IReadOnlyList<StyledDropdown<string>.Option> TemplateOptions
    {
        get
        {
            // Rebuilt on every read, and each render reads it once. Id is used as both key and
            // value, so the dropdown hands the id string straight back to OnTemplateChanged.
            var opts = new List<StyledDropdown<string>.Option>(Templates.Count);
            foreach (var t in Templates)
            {
                var id = t.Id.ToString();
                opts.Add(new StyledDropdown<string>.Option(id, id, t.Name));
            }
            return opts;
        }
    }

    /// <summary>
    /// Currently-selected template id (as string).  Falls back to
    /// the first template in the list when the parent hasn't
    /// explicitly selected one, and to an empty string when there
    /// are no templates.
    /// </summary>
    private string SelectedTemplateValue
    {
        get
        {
            var value = HeaderState.SelectedTemplateId;
            if (value is null)
            {
                // Count is never negative, so this just means the list is empty. In that case the
                // dropdown gets an empty string instead of null.
                if (Templates.Count <= 0) return string.Empty;
                // Display-only fallback. HeaderState stays null until the user picks a template,
                // so OnTemplateSelected is not raised for this default.
                value = Templates[0].Id.ToString();
            }
            return value;
        }
    }

    private void OnTimestampsChanged(bool on) => HeaderState.SetTimestampsVisible(on);

    private async Task OnTemplateChanged(string value)
    {
        // Null or empty string → no selection; anything else
        // is the template id stringified by TemplateOptions above.
        var canonical = string.IsNullOrEmpty(value) ? null : value;
        // HeaderState is updated before the parent callback, so any re-render the parent triggers
        // already sees the new selection.
        HeaderState.SelectTemplate(canonical);

        await OnTemplateSelected.InvokeAsync(canonical);
    }

    private Task OnExportClicked() => OnExport.InvokeAsync();
}
