namespace WeltaVio.Core.Entitlements;

/// <summary>
/// The two cadences an activated license may be bound to.
///
/// Kept here rather than in the server so the integrity report — pure Core, covered by the always-on
/// test runner — can project the same nullable value the verifier persists, keeping the two reports
/// comparable field-for-field.
///
/// The verifier's own <c>BillingCadence</c> mirrors this shape but stays server-local (with an internal
/// null default) so out-of-range claims collapse to null rather than raising: there this is a
/// presentation value, whereas in Core a nullable field must represent "not recorded" without inventing
/// a member — adding a third cadence here would change what an old signed binary trusts, which is the
/// whole point of never repurposing one in the other direction.
/// </summary>
public enum BillingCadence
{
    /// <summary>Not recorded — pre-#5/00 licenses, builds that could not determine the receipt's duration.</summary>
    None = 0,
    /// <summary>
    /// The numeric values are what the verifier persists and this report projects, so Annual stays
    /// 1; renumbering would break field-for-field comparison with stored reports.
    /// </summary>
    Annual = 1,
    /// <summary>
    /// Monthly stays 2 for the same reason; a new cadence would change what an old signed binary
    /// trusts.
    /// </summary>
    Monthly = 2
}
