using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Entitlement;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Search paywall banner — surfaces when an active free-tier search
/// matched messages outside the user's readable window. Names the count,
/// shows a few date + sender rows for the most recent ones (structural
/// metadata, never body content), and pitches the upgrade.
///
/// <para>Lifecycle: on parameter set, call the entitlement service's
/// <see cref="IEntitlementService.SearchOlderMessagesPreviewAsync"/>
/// with the current term + chat id. The banner hides on upgrade
/// (entitlement Changed event) so the local search can take over
/// rendering without a stale prompt hanging around.</para>
///
/// <para>Paying users skip the RPC entirely — the local search already
/// covers their full archive.</para>
/// </summary>
public class SearchPaywallBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts at zero hidden, so nothing renders before the first fetch completes.
    /// </summary>
    private OlderMessagesPreview _preview = new(
        TotalHiddenCount: 0,
        Previews: Array.Empty<OlderMessagePreview>());

    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>Conversation the search runs in.</summary>
    [Parameter, EditorRequired] public string ChatId { get; set; } = string.Empty;

    /// <summary>
    /// The active search term. Empty terms render nothing — there's no
    /// value in surfacing the prompt without context.
    /// </summary>
    [Parameter, EditorRequired] public string SearchTerm { get; set; } = string.Empty;

    /// <summary>How many preview rows to fetch (default 5).</summary>
    [Parameter] public int MaxPreview { get; set; } = 5;

    /// <summary>
    /// Test-only override that skips the RPC and renders this preview
    /// directly.
    /// </summary>
    [Parameter] public OlderMessagesPreview? PreviewOverride { get; set; }

    /// <summary>
    /// The tier is checked at render as well, so an upgrade hides the banner on the Changed
    /// re-render even while the stored preview still has a count.
    /// </summary>
    private bool ShouldShow =>
        !Entitlement.FullHistoryEnabled && _preview.TotalHiddenCount > 0;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!ShouldShow)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "search-paywall search-paywall-banner");
        builder.AddAttribute(2, "data-testid", "search-paywall");

        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "search-paywall-count");
        builder.AddAttribute(5, "data-testid", "search-paywall-count");
        builder.AddContent(6, _preview.TotalHiddenCount);
        builder.AddContent(7, " more ");
        builder.AddContent(8, _preview.TotalHiddenCount == 1 ? "match is" : "matches are");
        builder.AddContent(9, " in your archive, beyond the last ");
        builder.AddContent(10, Entitlement.MessageWindowDays);
        builder.AddContent(11, " days.");
        builder.CloseElement();

        if (_preview.Previews.Count > 0)
        {
            builder.OpenElement(12, "ul");
            builder.AddAttribute(13, "class", "search-paywall-previews");
            foreach (var row in _preview.Previews)
            {
                builder.OpenElement(14, "li");
                builder.AddAttribute(15, "class", "search-paywall-preview-row");

                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "search-paywall-preview-date");
                // Formats with the current culture, unlike the sentinel's invariant month, so
                // month names follow the user's locale.
                builder.AddContent(18, row.Date.ToString("MMM d, yyyy"));
                builder.CloseElement();

                // Rows without a sender show the date alone.
                if (!string.IsNullOrEmpty(row.SenderName))
                {
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "search-paywall-preview-sender");
                    builder.AddContent(21, row.SenderName);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenComponent<SubscriptionLink>(22);
        builder.AddComponentParameter(23, "CssClass", "search-paywall-cta");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(25, _preview.TotalHiddenCount == 1 ? "Open this match" : $"Open all {_preview.TotalHiddenCount} matches");
            content.AddMarkupContent(26, " — ");
            content.AddContent(27, "$4.99/mo");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        Entitlement.Changed += OnEntitlementChanged;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;
    }

    private void OnEntitlementChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // Test override wins unconditionally.
        if (PreviewOverride is { } overridePayload)
        {
            _preview = overridePayload;
            return;
        }

        // Any of these resets to an empty preview so a cleared search term or an upgrade removes
        // the previous banner instead of leaving stale counts.
        if (Entitlement.FullHistoryEnabled
            || string.IsNullOrEmpty(ChatId)
            || string.IsNullOrEmpty(SearchTerm))
        {
            _preview = new OlderMessagesPreview(0, Array.Empty<OlderMessagePreview>());
            return;
        }

        // Unlike the sentinel, this cutoff is not clamped; a window large enough to pass
        // DateTime.MinValue makes AddDays throw.
        var cutoff = DateTime.UtcNow.AddDays(-Entitlement.MessageWindowDays);
        // Every parameter set fetches again, with no cache by chat or term; a response whose
        // chat or term no longer matches the current parameters is dropped.
        var requestedChatId = ChatId;
        var requestedTerm = SearchTerm;
        var fetched = await Entitlement.SearchOlderMessagesPreviewAsync(
            requestedChatId, requestedTerm, cutoff, MaxPreview);

        if (requestedChatId != ChatId || requestedTerm != SearchTerm)
        {
            return;
        }

        _preview = fetched;
    }
}
