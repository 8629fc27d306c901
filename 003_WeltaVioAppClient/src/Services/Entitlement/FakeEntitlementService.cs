/*
 * Serves IEntitlementService answers entirely from settable properties and two chatId-keyed
 * dictionaries, with no network access or locking. IsFeatureEnabled derives its flags from those
 * properties. RefreshAsync only counts calls, and Changed fires only through RaiseChanged, so a
 * caller sets the properties and then raises the event itself. The three static factories return
 * preset combinations of tier, cadence, windows and flags.
 */
using WeltaVio.Core.Constants;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services.Entitlement;

public sealed class FakeEntitlementService : IEntitlementService
{
    public SubscriptionTier Tier { get; set; }

    public BillingCadence Cadence { get; set; }

    public int MessageWindowDays { get; set; } = 90;

    public int ExportWindowDays { get; set; } = 30;

    public bool FullHistoryEnabled { get; set; }

    public bool RedactionEnabled { get; set; }

    public bool LepUnlocked { get; set; }

    public bool IsFree => Tier == SubscriptionTier.Free;

    public bool BillingNeedsAttention { get; set; }

    public string BillingPortalUrl { get; set; } = "https://weltavio.example/portal";

    public bool SnapshotLoaded { get; set; } = true;

    /// <summary>
    /// SearchOlder follows FullHistoryEnabled just as FullHistory does, and any other WebFeature
    /// value reads as disabled.
    /// </summary>
    public bool IsFeatureEnabled(WebFeature feature) => feature switch
    {
        WebFeature.Redaction => RedactionEnabled,
        WebFeature.FullHistory => FullHistoryEnabled,
        WebFeature.SearchOlder => FullHistoryEnabled,
        WebFeature.LegalExportPack => LepUnlocked,
        _ => false,
    };

    public string SubscriptionUrl { get; set; } =
        "https://weltavio.example/pricing";

    public string CheckoutUrl { get; set; } =
        "https://buy.stripe.com/fake?client_reference_id=weltavio";

    public int? TrialDaysRemaining { get; set; }

    public int RefreshCount { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Increments RefreshCount and completes synchronously. It changes no other property and never
    /// raises Changed.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        RefreshCount++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keyed by chatId. A missing key yields a zero tally with no oldest date rather than an error.
    /// </summary>
    public Dictionary<string, OlderMessagesTally> OlderCounts { get; } = new();

    public Task<OlderMessagesTally> CountOlderMessagesAsync(
        string chatId,
        DateTime cutoff,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(
            OlderCounts.TryGetValue(chatId, out var tally)
                ? tally
                : new OlderMessagesTally(0, null));
    }

    public Dictionary<string, OlderMessagesPreview> OlderPreviews { get; } = new();

    /// <summary>
    /// Looks up chatId only, so searchTerm, cutoff and maxPreview never affect the result. A
    /// missing key yields zero hidden messages and an empty preview list.
    /// </summary>
    public Task<OlderMessagesPreview> SearchOlderMessagesPreviewAsync(
        string chatId,
        string searchTerm,
        DateTime cutoff,
        int maxPreview = 5,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(
            OlderPreviews.TryGetValue(chatId, out var preview)
                ? preview
                : new OlderMessagesPreview(0, Array.Empty<OlderMessagePreview>()));
    }

    public void RaiseChanged() => Changed?.Invoke();

    public static FakeEntitlementService Free() => new()
    {
        Tier = SubscriptionTier.Free,
        Cadence = BillingCadence.Monthly,
        MessageWindowDays = 90,
        ExportWindowDays = 30,
        FullHistoryEnabled = false,
        RedactionEnabled = false,
        LepUnlocked = false,
    };

    /// <summary>
    /// Both windows are set to int.MaxValue. LegalPack below differs from this preset only in
    /// LepUnlocked.
    /// </summary>
    public static FakeEntitlementService Complete() => new()
    {
        Tier = SubscriptionTier.Complete,
        Cadence = BillingCadence.Annual,
        MessageWindowDays = int.MaxValue,
        ExportWindowDays = int.MaxValue,
        FullHistoryEnabled = true,
        RedactionEnabled = true,
        LepUnlocked = false,
    };

    public static FakeEntitlementService LegalPack() => new()
    {
        Tier = SubscriptionTier.Complete,
        Cadence = BillingCadence.Annual,
        MessageWindowDays = int.MaxValue,
        ExportWindowDays = int.MaxValue,
        FullHistoryEnabled = true,
        RedactionEnabled = true,
        LepUnlocked = true,
    };
}
