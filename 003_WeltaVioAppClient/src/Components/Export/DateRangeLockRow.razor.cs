using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The export-path inline lock banner for a date range the free plan does not cover:
/// it states the plan's export window and carries the upgrade link.
///
/// <para>
/// While <see cref="ChatId"/> is set, each new cutoff or selection token re-fires the
/// count of older messages, which is appended to the banner copy. A count that
/// arrives for an outdated request is dropped; a thrown count leaves the copy
/// without it.
/// </para>
/// </summary>
public class DateRangeLockRow : ComponentBase
{
    /// <summary>
    /// The conversation in scope. Null or blank renders the copy without a count.
    /// </summary>
    [Parameter]
    public string? ChatId { get; set; }

    /// <summary>The pinned cutoff. Re-counts whenever it changes.</summary>
    [Parameter, EditorRequired]
    public DateTime Cutoff { get; set; }

    /// <summary>
    /// Compared by reference — a new selection arrives as a new token, so an
    /// in-flight count for the previous selection cannot paint this one.
    /// </summary>
    [Parameter]
    public object? SelectionToken { get; set; }

    [Inject]
    private IEntitlementService Entitlement { get; set; } = null!;

    private int? _count;
    private (object? Token, DateTime Cutoff)? _request;

    private string Copy
    {
        get
        {
            var window = Entitlement.ExportWindowDays;
            var baseText = $"Free plan exports the last {window} days.";
            // Null, zero and negative counts all leave the copy without the follow-on sentence.
            if (_count is not > 0)
            {
                return baseText;
            }

            // N0 under the invariant culture groups thousands with commas, so 12345 reads "12,345
            // more messages".
            return $"{baseText} {_count.Value.ToString("N0", CultureInfo.InvariantCulture)} more messages are in your archive.";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-lep-banner export-date-lock");
        builder.AddAttribute(2, "data-testid", "export-date-lock");
        builder.AddAttribute(3, "role", "status");
        builder.AddMarkupContent(4, "<span class=\"export-lock-glyph\" aria-hidden=\"true\">&#x1F512;</span>\r\n    ");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "export-lep-copy");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "export-lep-body");
        builder.AddContent(9, Copy);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n    ");

        builder.OpenElement(11, "a");
        builder.AddAttribute(12, "class", "btn btn-sm btn-primary export-lep-action");
        builder.AddAttribute(13, "data-testid", "export-date-upsell");
        builder.AddAttribute(14, "href", Entitlement.SubscriptionUrl);
        builder.AddContent(15, "Open them");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A blank ChatId returns before _request and _count are touched, so an earlier count stays on
    /// the banner.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // No conversation, nothing to count.
        if (string.IsNullOrWhiteSpace(ChatId))
        {
            return;
        }

        var request = (Token: SelectionToken, Cutoff);
        // The token is compared by reference (object ==), so an equal but new token object still
        // triggers a recount.
        if (_request is { } last && last.Token == request.Token && last.Cutoff == request.Cutoff)
        {
            return;
        }

        _request = request;
        // The old count is cleared first so a count for the previous cutoff or selection is not
        // shown while the new one loads.
        _count = null;
        int countValue;
        try
        {
            countValue = (await Entitlement.CountOlderMessagesAsync(ChatId, Cutoff)).Count;
        }
        catch (Exception)
        {
            // The follow-on line is garnish — absent on error, never a
            // reason for the banner to fail.
            return;
        }

        // While the await was pending, a newer parameter set may have replaced _request; this
        // result then belongs to an outdated request and is dropped.
        if (_request is not { } current
            || current.Token != request.Token
            || current.Cutoff != request.Cutoff)
        {
            return;
        }

        _count = countValue;
        // Needed because the count lands after the render that follows parameter setting may
        // already have run.
        await InvokeAsync(StateHasChanged);
    }
}
