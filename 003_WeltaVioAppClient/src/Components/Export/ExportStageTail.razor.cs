/*
 * Turns one preview render result into a tail of three parts: a definition list of counts, a
 * one-line summary and a list of render failures. Every figure comes from
 * Info.TotalMessagesAttempted and Info.Failures.Count, and the clean count is their difference
 * floored at zero. The failure list itself is drawn by ExportProgress, which gets the same
 * Failures collection. The component keeps no state of its own, so each render reflects whatever
 * Info holds at that moment.
 */
namespace WeltaVio.App.Client.Components.Export;

using WeltaVio.Core.Diagnostics;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;


/// <summary>
/// The export stage's tail. It shows the preview metadata <c>dl</c>, a compact
/// preview summary and the render-failure list.
/// </summary>
public class ExportStageTail : ComponentBase
{
    /// <summary>
    /// The preview render's results. Required.
    /// </summary>
    [Parameter, EditorRequired]
    public PreviewRenderInfo Info { get; set; } = null!;

    /// <summary>
    /// Messages that rendered cleanly (<c>TotalMessagesAttempted</c> minus
    /// <c>Failures.Count</c>, clamped at zero).
    /// </summary>
    private static int CleanCount(PreviewRenderInfo info) =>
        int.Max(0, info.TotalMessagesAttempted - info.Failures.Count);

    /// <summary>
    /// Each builder call uses a fixed sequence number so Blazor's diff can match frames across
    /// renders. The numbers must stay unique and in source order, including those inside the
    /// conditional block that is sometimes skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-stage-tail");
        builder.AddAttribute(2, "data-testid", "export-stage-tail");

        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "export-preview-metadata");
        builder.AddAttribute(5, "data-testid", "export-preview-metadata");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "export-preview-metadata-row");
        builder.AddMarkupContent(8, "<dt class=\"export-preview-metadata-label\">Sampled</dt>\r\n            ");
        builder.OpenElement(9, "dd");
        builder.AddAttribute(10, "class", "export-preview-metadata-value");
        builder.AddAttribute(11, "data-testid", "export-preview-sampled");
        // Sampled shows the attempted total, which includes the messages that later failed.
        builder.AddContent(12, Info.TotalMessagesAttempted);
        builder.AddMarkupContent(13, " message(s)\r\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "export-preview-metadata-row");
        builder.AddMarkupContent(17, "<dt class=\"export-preview-metadata-label\">Rendered cleanly</dt>\r\n            ");
        builder.OpenElement(18, "dd");
        builder.AddAttribute(19, "class", "export-preview-metadata-value");
        builder.AddAttribute(20, "data-testid", "export-preview-clean");
        // Example: 10 attempted with 3 failures shows 7. With 2 attempted and 4 failures the floor
        // shows 0 rather than -2.
        builder.AddContent(21, CleanCount(Info));
        builder.AddMarkupContent(22, " message(s)\r\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n        ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "export-preview-metadata-row");
        builder.AddMarkupContent(26, "<dt class=\"export-preview-metadata-label\">Render issues</dt>\r\n            ");
        builder.OpenElement(27, "dd");
        builder.AddAttribute(28, "class", "export-preview-metadata-value");
        builder.AddAttribute(29, "data-testid", "export-preview-issues");
        // This row shows 0 when there are no failures, whereas the summary span below is left out
        // entirely in that case.
        builder.AddContent(30, Info.Failures.Count);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n\r\n    ");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "export-preview-summary");
        builder.AddAttribute(34, "data-testid", "export-preview-summary");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "export-preview-count");
        builder.AddAttribute(37, "data-testid", "export-preview-count");
        builder.AddContent(38, Info.TotalMessagesAttempted);
        builder.AddMarkupContent(39, " message(s) sampled\r\n        ");
        builder.CloseElement();
        // With zero failures the summary holds only the sampled count.
        if (Info.Failures.Count > 0)
        {
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "export-preview-failures");
            builder.AddAttribute(42, "data-testid", "export-preview-failure-count");
            builder.AddContent(43, Info.Failures.Count);
            builder.AddMarkupContent(44, " render issue(s)\r\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n\r\n    ");

        // The failure list is delegated to ExportProgress, which is given the same Failures
        // collection and has ShowStateBand set to false.
        builder.OpenComponent<ExportProgress>(46);
        builder.AddComponentParameter(47, "Failures", Info.Failures);
        builder.AddComponentParameter(48, "ShowStateBand", false);
        builder.CloseComponent();

        builder.CloseElement();
    }
}
