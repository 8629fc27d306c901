namespace WeltaVio.Core.Entitlements;

/// <summary>
/// Which ground truth granted backup access past certificate expiry, for one backup.
///
/// Kept here rather than in the server so the integrity report — pure Core, covered by the always-on
/// test runner — can carry the identical value the verifier recorded, keeping the two reports
/// comparable field-for-field.
/// </summary>
public enum GraceKind
{
    /// <summary>Certificate is fresh, or the client's grace bound did not hold and the server's own receipt clock decided.</summary>
    Complete = 0,

    /// <summary>
    /// Access was granted by the Last Expired Payment interval alone while the receipt end-date had
    /// lapsed. This is the boundary-staleness trade-off documented on <c>LicenseJwtService</c> — the
    /// certificate was re-issued from a manifest whose <c>ValidEndTime</c> predates it, but Stripe
    /// still held an unbroken chain, so its policy (a failed payment does not immediately remove
    /// access) grants the window.
    /// </summary>
    Lep = 1
}
