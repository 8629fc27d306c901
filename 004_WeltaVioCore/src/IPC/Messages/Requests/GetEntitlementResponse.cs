using WeltaVio.Core.Entitlements;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Snapshot of entitlements resolved by the supervisor, used by the user-facing UI shell.
/// </summary>
public class GetEntitlementResponse : ResponseBase
{
    /// <summary>
    /// Defaults to empty, never null.
    /// </summary>
    public string ActivationScheme { get; set; } = string.Empty;
    public SubscriptionTier ActiveSubscription { get; set; }

    /// <summary>Billing cadence used to resolve the annual / monthly display price.</summary>
    public BillingCadence Cadence { get; set; }

    /// <summary>
    /// Feature flags as the supervisor resolved them. Zero-day caps below mean unlimited, not none.
    /// </summary>
    public bool FullHistoryEnabled { get; set; }
    public bool RedactionEnabled { get; set; }

    /// <summary>Effective read/query window cap in days (0 = unlimited).</summary>
    public int MessageWindowDays { get; set; }

    /// <summary>Export window cap in days (0 = whole window).</summary>
    public int ExportWindowDays { get; set; }

    /// <summary>Whether an LEP licence is installed and currently live.</summary>
    public bool LepUnlocked { get; set; }

    /// <summary>Whether the device's signed entitlement is in a payment-failure window.</summary>
    public bool BillingNeedsAttention { get; set; }
}
