/*
 * Renders one radio input per delivery option from the shared label list, checking the option
 * equal to the bound Mode. Choosing an option sets Mode locally and then raises ModeChanged with
 * that value, so a parent bound to both receives the new mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export;

public class OutputModePicker : ComponentBase
{
    /// <remarks>
    /// The selectable delivery options with their labels. Labels come from the
    /// single mapper <see cref="ExportOutputModeLabels"/>, shared with the
    /// summary line.
    /// </remarks>
    private static readonly IReadOnlyList<(ExportOutputMode Mode, string Label)> Options =
        ExportOutputModeLabels.All;

    [Parameter] public ExportOutputMode Mode { get; set; }
    [Parameter] public EventCallback<ExportOutputMode> ModeChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-output-mode");
        builder.AddAttribute(2, "data-testid", "export-output-mode");
        builder.AddMarkupContent(3, "<span class=\"export-field-label\">Output</span>");

        foreach (var (mode, label) in Options)
        {
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "export-output-option");
            builder.AddAttribute(6, "data-testid", $"export-output-{mode}");

            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "radio");
            // The shared name puts every option in one radio group, so the browser keeps at most
            // one checked.
            builder.AddAttribute(9, "name", "export-output-mode");
            builder.AddAttribute(10, "checked", Mode == mode);
            // foreach gives each pass its own mode variable, so each lambda reports its own option
            // rather than the last one.
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnModeSelected(mode)));
            builder.CloseElement();

            builder.AddMarkupContent(12, "\r\n            ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "export-output-option-label");
            builder.AddContent(15, label);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task OnModeSelected(ExportOutputMode mode)
    {
        // Setting Mode first lets this component's next render check the chosen option even before
        // the parent passes a value back.
        Mode = mode;
        await ModeChanged.InvokeAsync(mode);
    }
}
