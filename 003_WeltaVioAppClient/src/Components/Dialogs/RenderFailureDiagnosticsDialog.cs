/*
 * Lists the render failures recorded for an export inside DialogHost: a count summary, then one
 * list item per failure with its message index, exception type and text, and a line of facts about
 * the message's shape. Failures is read when the body fragment renders, and null and an empty list
 * both show the same empty-state paragraph. Closing works as in the integrity report: the X, the
 * backdrop and the footer button all call CloseAsync, which only raises OnClosed, leaving the
 * parent to set IsOpen false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.Diagnostics;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Modal listing render failures captured during a PDF export — messages that
/// could not be drawn and were replaced with a placeholder. Built on
/// <see cref="DialogHost"/> following <see cref="IntegrityReportDialog"/>;
/// backdrop click, the close X and the footer Close button each forward to
/// <see cref="OnClosed"/>.
/// </summary>
public class RenderFailureDiagnosticsDialog : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Captured render failures for the most recent export, or null/empty when none.</summary>
    [Parameter] public IReadOnlyList<RenderFailure>? Failures { get; set; }

    [Parameter] public EventCallback OnClosed { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogHost>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Export diagnostics");
        builder.AddComponentParameter(3, "TestId", "render-failure-dialog");
        builder.AddComponentParameter(4, "ShowCloseButton", true);
        builder.AddComponentParameter(5, "OnClosed", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddAttribute(6, "Body", (RenderFragment)(body =>
        {
            // Null and empty are treated alike; returning early skips the summary and list, though
            // the Close footer still renders.
            if (Failures == null || Failures.Count == 0)
            {
                body.AddMarkupContent(7,
                    "<p class=\"render-failure-empty\" data-testid=\"render-failure-empty\">No render failures were recorded for this export.</p>");
                return;
            }

            body.OpenElement(8, "p");
            body.AddAttribute(9, "class", "render-failure-summary");
            body.AddAttribute(10, "data-testid", "render-failure-summary");
            body.AddContent(11, Failures.Count);
            body.AddContent(12, " ");
            // Picks the noun from the count: 1 gives "1 message could not be rendered", 3 gives "3
            // messages could not be rendered".
            body.AddContent(13, Failures.Count == 1 ? "message" : "messages");
            body.AddMarkupContent(14, " could not be rendered and\nwere replaced with a placeholder in the PDF.\n");
            body.CloseElement();
            body.AddMarkupContent(15, "\n");

            body.OpenElement(16, "ul");
            body.AddAttribute(17, "class", "render-failure-list");
            body.AddAttribute(18, "data-testid", "render-failure-list");
            // Items reuse sequence numbers 19 to 52 for each failure and carry no key, so
            // re-renders match them by list position.
            foreach (var failure in Failures)
            {
                body.OpenElement(19, "li");
                body.AddAttribute(20, "class", "render-failure-row");
                body.AddAttribute(21, "data-testid", "render-failure-row");

                body.OpenElement(22, "div");
                body.AddAttribute(23, "class", "render-failure-row-head");
                body.OpenElement(24, "span");
                body.AddAttribute(25, "class", "render-failure-index");
                // The index is prefixed with a hash, so MessageIndex 42 shows as "#42".
                body.AddContent(26, "#");
                body.AddContent(27, failure.MessageIndex);
                body.CloseElement();
                // Whitespace text between the inline spans keeps the index and the exception type
                // visually apart.
                body.AddMarkupContent(28, "\n");
                body.OpenElement(29, "span");
                body.AddAttribute(30, "class", "render-failure-exception-type");
                body.AddContent(31, failure.ExceptionType);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(32, "\n");

                body.OpenElement(33, "p");
                body.AddAttribute(34, "class", "render-failure-exception-message");
                body.AddContent(35, failure.ExceptionMessage);
                body.CloseElement();
                body.AddMarkupContent(36, "\n");

                body.OpenElement(37, "div");
                body.AddAttribute(38, "class", "render-failure-shape");
                body.OpenElement(39, "span");
                body.AddAttribute(40, "class", "render-failure-shape-item");
                // The count always takes the fixed suffix " attachments", so 2 gives "2
                // attachments".
                body.AddContent(41, failure.AttachmentCount);
                body.AddContent(42, " attachments");
                body.CloseElement();
                body.AddMarkupContent(43, "\n");
                body.OpenElement(44, "span");
                body.AddAttribute(45, "class", "render-failure-shape-item");
                // AttributedBodyLength is shown as "body N bytes", so 512 gives "body 512 bytes".
                body.AddContent(46, "body ");
                body.AddContent(47, failure.AttributedBodyLength);
                body.AddContent(48, " bytes");
                body.CloseElement();
                // The pattern binds the unwrapped int, so a null MessageType leaves the row with
                // only the two items above.
                if (failure.MessageType is int messageType)
                {
                    body.OpenElement(49, "span");
                    body.AddAttribute(50, "class", "render-failure-shape-item");
                    body.AddContent(51, "type ");
                    body.AddContent(52, messageType);
                    body.CloseElement();
                }
                // Closes the shape div; the next call closes the list item, and the one after the
                // loop closes the list.
                body.CloseElement();

                body.CloseElement();
            }
            body.CloseElement();
        }));
        builder.AddAttribute(53, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(54, "button");
            footer.AddAttribute(55, "type", "button");
            footer.AddAttribute(56, "class", "render-failure-close-action");
            footer.AddAttribute(57, "data-testid", "render-failure-close-action");
            footer.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            footer.AddMarkupContent(59, "\nClose\n");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    private async Task CloseAsync()
    {
        if (OnClosed.HasDelegate)
        {
            await OnClosed.InvokeAsync();
        }
    }
}
