/*
 * Renders an export date range control whose preset dropdown, optional custom From/To inputs and
 * plan lock row all derive from the bound parameters plus the entitlement service's export window.
 * Picking a preset resolves a concrete From/To through the preset helpers and pushes both back
 * through the change callbacks. Typing a custom From records the raw request, then clamps it to
 * the window before publishing it. The raw request is kept apart so the lock row can compare what
 * was asked for against the window even after From has been clamped. Entitlement changes trigger a
 * re-render, and the subscription made at initialization is removed on dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Controls;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Date range chooser for exports: a preset dropdown, custom From/To inputs, and a lock row
/// shown when the plan's export window clips the requested range.
/// </summary>
public class DateRangePicker : ComponentBase, IDisposable
{
    /// <summary>
    /// Built once per type because the presets and their labels don't depend on instance state;
    /// each option's key is the enum name.
    /// </summary>
    private static readonly IReadOnlyList<StyledDropdown<DateRangePreset>.Option> PresetOptions =
        DateRangePresets.All
            .Select(p => new StyledDropdown<DateRangePreset>.Option(p.ToString(), p, DateRangePresets.LabelFor(p)))
            .ToList();

    /// <summary>
    /// Custom From as the user entered it, before clamping; it is null after a preset resolves, so
    /// RequestedFrom falls back to the bound From.
    /// </summary>
    private DateTime? _requestedCustomFrom;

    [Inject]
    private IEntitlementService Entitlement { get; set; } = default!;

    [Parameter]
    public DateTime? From { get; set; }

    [Parameter]
    public EventCallback<DateTime?> FromChanged { get; set; }

    [Parameter]
    public EventCallback<DateTime?> RequestedFromChanged { get; set; }

    [Parameter]
    public DateTime? To { get; set; }

    [Parameter]
    public EventCallback<DateTime?> ToChanged { get; set; }

    [Parameter]
    public DateRangePreset Preset { get; set; } = DateRangePreset.Last7Days;

    [Parameter]
    public EventCallback<DateRangePreset> PresetChanged { get; set; }

    [Parameter]
    public string ChatId { get; set; } = default!;

    private int WindowDays => Entitlement.ExportWindowDays;

    /// <summary>
    /// Lower bound the user asked for, derived from the preset and the unclamped custom From when
    /// one exists, otherwise from the bound From.
    /// </summary>
    private DateTime? RequestedFrom => DateRangeRequest.LowerBoundFor(Preset, _requestedCustomFrom ?? From);

    private bool IsClamped => DateRangeClamp.IsClamped(RequestedFrom, WindowDays);

    /// <summary>
    /// The lock row appears only when the request is clipped and the plan is free; a clipped
    /// request on any other plan shows nothing.
    /// </summary>
    private bool ShowLockRow => IsClamped && Entitlement.IsFree;

    /// <summary>
    /// Falls back to DateTime.MinValue when the helper yields no cutoff for the window.
    /// </summary>
    private DateTime LockCutoff => DateRangeClamp.CutoffFor(WindowDays) ?? DateTime.MinValue;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-date-range");
        builder.AddAttribute(2, "data-testid", "export-date-range");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "export-date-preset");
        builder.AddAttribute(5, "data-testid", "export-date-preset");
        builder.AddMarkupContent(6, "<span class=\"export-field-label\">Date range</span>\r\n        ");
        builder.OpenComponent<StyledDropdown<DateRangePreset>>(7);
        builder.AddComponentParameter(8, "Options", PresetOptions);
        builder.AddComponentParameter(9, "Value", Preset);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<DateRangePreset>(this, OnPresetSelectedAsync));
        builder.AddComponentParameter(11, "AriaLabel", "Date range preset");
        builder.CloseComponent();
        builder.CloseElement();

        // Sequence numbers are fixed per source position, including inside conditional blocks, so
        // the renderer can match frames between renders; renumbering one without the others breaks
        // that matching.
        if (ShowLockRow)
        {
            builder.OpenComponent<DateRangeLockRow>(12);
            builder.AddComponentParameter(13, "ChatId", ChatId);
            builder.AddComponentParameter(14, "Cutoff", LockCutoff);
            // Preset goes in boxed as an object, so a change of selection gives the lock row a
            // different token value.
            builder.AddComponentParameter(15, "SelectionToken", (object)Preset);
            builder.CloseComponent();
        }

        // The From/To inputs exist only for the Custom preset; every other preset shows just the
        // dropdown.
        if (Preset == DateRangePreset.Custom)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "export-field");
            builder.AddMarkupContent(18, "<label for=\"export-date-from\">From</label>\r\n            ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "export-date-from");
            builder.AddAttribute(21, "type", "date");
            builder.AddAttribute(22, "class", "export-date-input");
            builder.AddAttribute(23, "data-testid", "export-date-from");
            // Date inputs take yyyy-MM-dd, which FormatDate produces; a null bound value renders
            // an empty input.
            builder.AddAttribute(24, "value", FormatDate(From));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFromChanged));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(26, "\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "export-field");
            builder.AddMarkupContent(29, "<label for=\"export-date-to\">To</label>\r\n            ");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "id", "export-date-to");
            builder.AddAttribute(32, "type", "date");
            builder.AddAttribute(33, "class", "export-date-input");
            builder.AddAttribute(34, "data-testid", "export-date-to");
            builder.AddAttribute(35, "value", FormatDate(To));
            builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToChanged));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose so the service holds no handler for a disposed
        // component.
        Entitlement.Changed += OnEntitlementChanged;
    }

    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;
    }

    private void OnEntitlementChanged()
    {
        // InvokeAsync runs the re-render on the renderer's context in case the event is raised off
        // it; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task OnPresetSelectedAsync(DateRangePreset preset)
    {
        // Assigned locally so this render already shows the choice before the parent passes the
        // value back.
        Preset = preset;
        await PresetChanged.InvokeAsync(preset);

        // When the helper can't resolve the preset for this window, only the preset is published
        // and From/To stay as they are.
        if (!DateRangePresets.TryResolve(preset, WindowDays, out var from, out var to))
        {
            return;
        }

        // A resolved preset replaces any custom request, so the stored request and the parent's
        // copy are cleared before the new bounds go out.
        _requestedCustomFrom = null;
        await RequestedFromChanged.InvokeAsync(null);

        From = from;
        To = to;
        await FromChanged.InvokeAsync(From);
        await ToChanged.InvokeAsync(To);
    }

    private async Task OnFromChanged(ChangeEventArgs args)
    {
        // Empty or unparseable input yields null, which is stored and reported as the request.
        _requestedCustomFrom = ParseDate(args?.Value?.ToString());
        await RequestedFromChanged.InvokeAsync(_requestedCustomFrom);

        // Only From is clamped against the window, using the current To; the unclamped value stays
        // in _requestedCustomFrom so clipping can still be detected.
        From = DateRangeClamp.Apply(_requestedCustomFrom, To, WindowDays).Item1;
        await FromChanged.InvokeAsync(From);
    }

    private async Task OnToChanged(ChangeEventArgs args)
    {
        // To is published exactly as parsed, without clamping.
        To = ParseDate(args?.Value?.ToString());
        await ToChanged.InvokeAsync(To);
    }

    private static string FormatDate(DateTime? value) => value?.ToString("yyyy-MM-dd") ?? string.Empty;

    /// <summary>
    /// Parses with the current culture; null, empty or invalid text returns null.
    /// </summary>
    private static DateTime? ParseDate(string? raw) => DateTime.TryParse(raw, out var parsed) ? parsed : null;
}
