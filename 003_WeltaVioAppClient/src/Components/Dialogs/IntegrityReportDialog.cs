/*
 * Shows a device's per-chat integrity results as a five-column table inside DialogHost, or a fixed
 * empty-state paragraph when there is nothing to show. The body fragment reads Report at render
 * time, so a new Report from the parent re-renders the rows; each chat becomes one row with a
 * name, a colored status badge and three counts. ChatLabel, StatusClass and StatusLabel turn each
 * chat record into display text and CSS classes. The X, the backdrop and the footer button all go
 * through CloseAsync, which only notifies the parent; the parent owns IsOpen and must set it false
 * to hide the modal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Per-device integrity report modal built on <see cref="DialogHost"/>.
/// Renders a compact per-chat table (chat name, status, source count,
/// extracted count, unresolved count). Backdrop click, the close X and the
/// footer Close button each forward to <see cref="OnClosed"/>.
/// </summary>
public class IntegrityReportDialog : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Per-chat report for the open device, or null when no report has run yet.</summary>
    [Parameter] public IntegrityReport? Report { get; set; }

    [Parameter] public EventCallback OnClosed { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogHost>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Integrity report");
        builder.AddComponentParameter(3, "TestId", "integrity-report-dialog");
        builder.AddComponentParameter(4, "ShowCloseButton", true);
        // CloseOnBackdropClick is not passed, so DialogHost's default of true applies and backdrop
        // clicks also reach CloseAsync.
        builder.AddComponentParameter(5, "OnClosed", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddAttribute(6, "Body", (RenderFragment)(body =>
        {
            // A null report and a report with zero chats both get the empty message; returning
            // early keeps the table from being opened, while the footer Close button is still
            // rendered.
            if (Report == null || Report.Chats.Count == 0)
            {
                body.AddMarkupContent(7,
                    "<p class=\"integrity-report-empty\" data-testid=\"integrity-report-empty\">No integrity data is available for this device yet.</p>");
                return;
            }

            body.OpenElement(8, "table");
            body.AddAttribute(9, "class", "integrity-report-table");
            body.AddAttribute(10, "data-testid", "integrity-report-table");
            body.AddMarkupContent(11,
                "<thead><tr><th scope=\"col\">Chat</th>\n<th scope=\"col\">Status</th>\n<th scope=\"col\">Source</th>\n<th scope=\"col\">Extracted</th>\n<th scope=\"col\">Unresolved</th></tr></thead>\n");
            body.OpenElement(12, "tbody");
            // Every row reuses sequence numbers 13 to 37 and no key is set, so Blazor matches rows
            // by position when the list changes.
            foreach (var chat in Report.Chats)
            {
                body.OpenElement(13, "tr");
                body.AddAttribute(14, "class", "integrity-report-row");
                body.AddAttribute(15, "data-testid", "integrity-report-row");

                body.OpenElement(16, "td");
                body.AddAttribute(17, "class", "integrity-report-chat");
                body.AddContent(18, ChatLabel(chat));
                body.CloseElement();
                body.AddMarkupContent(19, "\n");

                body.OpenElement(20, "td");
                body.AddAttribute(21, "class", "integrity-report-status");
                body.OpenElement(22, "span");
                body.AddAttribute(23, "class", $"integrity-badge {StatusClass(chat.IntegrityStatus)}");
                body.AddAttribute(24, "data-testid", "integrity-report-status-badge");
                body.AddContent(25, StatusLabel(chat.IntegrityStatus));
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(26, "\n");

                body.OpenElement(27, "td");
                body.AddAttribute(28, "class", "integrity-report-count");
                body.AddContent(29, chat.IosSourceCount);
                body.CloseElement();
                body.AddMarkupContent(30, "\n");

                body.OpenElement(31, "td");
                body.AddAttribute(32, "class", "integrity-report-count");
                body.AddContent(33, chat.ExtractedCount);
                body.CloseElement();
                body.AddMarkupContent(34, "\n");

                body.OpenElement(35, "td");
                body.AddAttribute(36, "class", "integrity-report-count");
                body.AddContent(37, chat.UnresolvedCount);
                body.CloseElement();

                body.CloseElement();
            }
            // Closes tbody, then the table opened above it.
            body.CloseElement();
            body.CloseElement();
        }));
        builder.AddAttribute(38, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(39, "button");
            footer.AddAttribute(40, "type", "button");
            footer.AddAttribute(41, "class", "integrity-report-close-action");
            footer.AddAttribute(42, "data-testid", "integrity-report-close-action");
            footer.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            footer.AddMarkupContent(44, "\nClose\n");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Falls back to ChatId when DisplayName is null, empty or whitespace, so a DisplayName of "  "
    /// shows the ChatId; the ! only quiets the nullable warning, since the check has already ruled
    /// out null.
    /// </summary>
    private static string ChatLabel(ChatIntegrity chat) =>
        string.IsNullOrWhiteSpace(chat.DisplayName) ? chat.ChatId : chat.DisplayName!;

    /// <summary>
    /// Any value outside the four named members, such as an undefined number cast to the enum, gets
    /// the info styling, matching StatusLabel's fallback.
    /// </summary>
    private static string StatusClass(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => "integrity-badge-pass",
        IntegrityStatus.Info => "integrity-badge-info",
        IntegrityStatus.Warn => "integrity-badge-warn",
        IntegrityStatus.Fail => "integrity-badge-fail",
        _ => "integrity-badge-info"
    };

    /// <summary>
    /// Only Warn has a label that differs from its member name ("Warning"); unknown values read
    /// "Info" so the text agrees with StatusClass.
    /// </summary>
    private static string StatusLabel(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => "Pass",
        IntegrityStatus.Info => "Info",
        IntegrityStatus.Warn => "Warning",
        IntegrityStatus.Fail => "Fail",
        _ => "Info"
    };

    private async Task CloseAsync()
    {
        if (OnClosed.HasDelegate)
        {
            await OnClosed.InvokeAsync();
        }
    }
}
