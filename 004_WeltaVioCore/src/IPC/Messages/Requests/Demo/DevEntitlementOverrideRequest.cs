using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Demo;

/// <summary>
/// Mutable projection of the dev-override + policy knobs the demo panel can toggle live.
/// Null fields mean "don't override; use the licensed source". Used both as the request
/// payload (the state to SET) and as the response payload (the state actually applied).
/// </summary>
public record DevEntitlementOverrideState
{
    /// <summary>
    /// Null leaves the licensed tier in place; a value forces that tier.
    /// </summary>
    public Core.Entitlements.SubscriptionTier? ActiveSubscription { get; set; }
    public Core.Entitlements.BillingCadence? Cadence { get; set; }
    public bool? LepUnlocked { get; set; }
    public bool? FullHistoryEnabled { get; set; }
    public bool? RedactionEnabled { get; set; }
    public bool? BatchExportEnabled { get; set; }
    /// <summary>
    /// Null keeps the licensed window; a set value replaces it, and no range is enforced here.
    /// </summary>
    public int? MessageWindowDays { get; set; }
    public int? ExportWindowDays { get; set; }
}

/// <summary>
/// The reply holds both the applied overrides and the licensed values, so the panel can show what
/// each field would fall back to.
/// </summary>
[MessageContract(ResponseType = typeof(DevEntitlementOverrideResponse))]
public class DevEntitlementOverrideRequest : RequestBase
{
    public DevEntitlementOverrideState Overrides { get; set; } = new();
}

[MessageContract]
public class DevEntitlementOverrideResponse : ResponseBase
{
    public DevEntitlementOverrideState Overrides { get; set; } = new();
    /// <summary>
    /// The licensed state, which applies wherever the matching Overrides field is null.
    /// </summary>
    public DevEntitlementOverrideState Licensed { get; set; } = new();
}
