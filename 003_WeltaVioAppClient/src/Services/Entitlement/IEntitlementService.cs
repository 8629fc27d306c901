/*
 * The contract the page reads the current subscription plan through: the tier, the history windows
 * and the feature switches. It also offers a refresh, a change event, and two calls that count or
 * preview messages older than a cutoff in one chat.
 */
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services.Entitlement;

/// <summary>
/// The page's view of the current plan; implemented by <see cref="HttpEntitlementService"/>
/// (and the test double <see cref="FakeEntitlementService"/>).
/// </summary>
public interface IEntitlementService
{
    SubscriptionTier Tier { get; }

    BillingCadence Cadence { get; }

    int MessageWindowDays { get; }

    int ExportWindowDays { get; }

    bool FullHistoryEnabled { get; }

    bool RedactionEnabled { get; }

    bool LepUnlocked { get; }

    bool IsFree { get; }

    bool BillingNeedsAttention { get; }

    string BillingPortalUrl { get; }

    bool SnapshotLoaded { get; }

    string SubscriptionUrl { get; }

    string CheckoutUrl { get; }

    int? TrialDaysRemaining { get; }

    event Action? Changed;

    bool IsFeatureEnabled(WebFeature feature);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The tally covers the messages in this chat that are dated before the cutoff.
    /// </summary>
    Task<OlderMessagesTally> CountOlderMessagesAsync(string chatId, DateTime cutoff, CancellationToken cancellationToken = default);

    /// <summary>
    /// When the caller gives no limit, maxPreview asks for at most 5 preview entries.
    /// </summary>
    Task<OlderMessagesPreview> SearchOlderMessagesPreviewAsync(
        string chatId,
        string searchTerm,
        DateTime cutoff,
        int maxPreview = 5,
        CancellationToken cancellationToken = default);
}
