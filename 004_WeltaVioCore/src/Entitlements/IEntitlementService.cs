using System;

namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Whether WeltaVio is licensed, and what the running version entitles the bearer to:
/// LEP unlock, message and export windows, redaction, batch export.
/// </summary>
public interface IEntitlementService
{
    /// <summary>
    /// The only paid tier is Complete; None means no active subscription.
    /// </summary>
    SubscriptionTier ActiveSubscription { get; }
    BillingCadence Cadence { get; }

    bool LepUnlocked { get; }
    /// <summary>
    /// When true, MessageWindowDays is not the limit on visible history.
    /// </summary>
    bool FullHistoryEnabled { get; }                // unlimited message history window
    bool RedactionEnabled { get; }
    bool BatchExportEnabled { get; }

    /// <summary>
    /// Exports have their own window, so an export may cover a different span than the message
    /// view.
    /// </summary>
    int MessageWindowDays { get; }                  // days of message history visible
    int ExportWindowDays { get; }                   // days of history included in exports

    bool BillingNeedsAttention { get; }
    /// <summary>
    /// A non-null value is the signal that a license is present.
    /// </summary>
    string? LicenseeName { get; }                   // null when unlicensed

    event Action Changed;
}

public enum SubscriptionTier
{
    None = 0,
    Complete = 1,
    Free = None
}
