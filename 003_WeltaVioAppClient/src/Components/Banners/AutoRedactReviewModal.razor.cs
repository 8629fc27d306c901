/*
 * Renders a modal dialog that lists auto-redact matches, one row per entry in Matches, showing the
 * match's Pattern and MatchCount. Each row has an Apply all button and a Dismiss button, and each
 * reports its row's StringId through OnApplyRequested or OnDismissRequested. The component keeps
 * no state of its own. A row disappears only when the parent removes it from Matches, and the
 * modal closes only when the parent sets IsOpen to false, usually after OnClosed fires.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Modal listing every unsettled auto-redact match for the active chat,
/// with per-pattern Apply / Dismiss. Launched from
/// <see cref="AutoRedactMatchedBanner"/>; the parent owns the open state,
/// the fresh match list, and the apply / dismiss flows so the modal can
/// render correctly without re-fetching.
/// </summary>
public class AutoRedactReviewModal : ComponentBase
{
    /// <summary>Whether the modal is visible. The parent controls this.</summary>
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Matches to render. Each row is one redaction record.</summary>
    [Parameter] public IReadOnlyList<UnsettledAutoRedactMatchDto> Matches { get; set; } = Array.Empty<UnsettledAutoRedactMatchDto>();

    /// <summary>Fires when the user clicks Apply on a specific match row.</summary>
    [Parameter] public EventCallback<string> OnApplyRequested { get; set; }

    /// <summary>Fires when the user clicks Dismiss on a specific match row.</summary>
    [Parameter] public EventCallback<string> OnDismissRequested { get; set; }

    /// <summary>Fires when the user clicks Close.</summary>
    [Parameter] public EventCallback OnClosed { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When closed, nothing is emitted, not even the backdrop. Clicking Close only raises
        // OnClosed, so the dialog stays on screen until the parent passes IsOpen as false.
        if (!IsOpen)
        {
            return;
        }

        // The outer backdrop div carries the modal's test id and wraps the dialog div. The two
        // CloseElement calls at the end shut the dialog first and then the backdrop, so they must
        // stay in that order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autoredact-review-backdrop");
        builder.AddAttribute(2, "data-testid", "autoredact-review-modal");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "autoredact-review-modal");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "autoredact-review-header");
        builder.AddMarkupContent(9, "<h3 class=\"autoredact-review-title\">Review auto-redactions</h3>\r\n                ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "btn btn-sm btn-secondary autoredact-review-close");
        builder.AddAttribute(13, "data-testid", "autoredact-review-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddMarkupContent(15, "\r\n                    Close\r\n                ");
        builder.CloseElement();
        builder.CloseElement();

        // Matches defaults to an empty array, so a parent that never sets it gets the empty-state
        // paragraph instead of an empty list.
        if (Matches.Count == 0)
        {
            builder.AddMarkupContent(16, "<p class=\"autoredact-review-empty\" data-testid=\"autoredact-review-empty\">\r\n                    No auto-redactions to review.\r\n                </p>");
        }
        else
        {
            builder.OpenElement(17, "ul");
            builder.AddAttribute(18, "class", "autoredact-review-list");
            // Every row reuses sequence numbers 19 to 44. No key is set, so when the list changes,
            // rows are matched to the previous render by position.
            foreach (var match in Matches)
            {
                builder.OpenElement(19, "li");
                builder.AddAttribute(20, "class", "autoredact-review-row");
                builder.AddAttribute(21, "data-testid", "autoredact-review-row");

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "autoredact-review-pattern");
                builder.AddContent(24, match.Pattern);
                builder.CloseElement();

                builder.AddMarkupContent(25, "\r\n                            ");

                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "autoredact-review-count");
                // The noun follows the count: MatchCount 1 renders "1 message", and 3 renders "3
                // messages".
                builder.AddContent(28, match.MatchCount);
                builder.AddContent(29, " ");
                builder.AddContent(30, match.MatchCount == 1 ? "message" : "messages");
                builder.CloseElement();

                builder.AddMarkupContent(31, "\r\n                            ");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "autoredact-review-actions");

                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "btn btn-sm btn-primary autoredact-review-apply");
                // The lambda captures the foreach variable. In C#, each iteration gets its own
                // copy of that variable, so each Apply button reports its own row's StringId, not
                // the last row's.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyAsync(match.StringId)));
                builder.AddMarkupContent(38, "\r\n                                    Apply all\r\n                                ");
                builder.CloseElement();

                builder.AddMarkupContent(39, "\r\n                                ");

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                builder.AddAttribute(42, "class", "btn btn-sm btn-secondary autoredact-review-dismiss");
                // The Dismiss button works the same way as Apply and passes the same per-row
                // StringId. The parent decides what dismissing means.
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissAsync(match.StringId)));
                builder.AddMarkupContent(44, "\r\n                                    Dismiss\r\n                                ");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// If the parent bound no handler, the click does nothing. Otherwise the id is forwarded and
    /// awaited, so a parent's async apply flow finishes before this handler returns.
    /// </summary>
    private async Task ApplyAsync(string stringId)
    {
        if (OnApplyRequested.HasDelegate)
        {
            await OnApplyRequested.InvokeAsync(stringId);
        }
    }

    private async Task DismissAsync(string stringId)
    {
        if (OnDismissRequested.HasDelegate)
        {
            await OnDismissRequested.InvokeAsync(stringId);
        }
    }

    /// <summary>
    /// This only notifies the parent. Setting IsOpen to false is the parent's job.
    /// </summary>
    private async Task CloseAsync()
    {
        if (OnClosed.HasDelegate)
        {
            await OnClosed.InvokeAsync();
        }
    }
}
