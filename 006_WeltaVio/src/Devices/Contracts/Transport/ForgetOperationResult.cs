namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// The structured result of asking a device to forget the host entirely.
/// </summary>
/// <remarks>
/// Deliberately mirrors <see cref="UntrustOperationResult"/>: the two differ only in intent
/// (keep the pairing record vs. remove it expecting the device to forget the host too), so
/// they share one shape.
/// </remarks>
/// <param name="Udid">Device UDID the operation targeted.</param>
/// <param name="Outcome">Outcome of the operation.</param>
/// <param name="Via">
/// How the trust was actually removed, carried through so callers can tell whether the
/// device forgot the host outright — which is the whole reason for asking rather than
/// merely untrusting.
/// </param>
/// <param name="Message">
/// Optional human-readable detail. On success carries the device-reported confirmation; on
/// failure carries a host-side reason.
/// </param>
public sealed record ForgetOperationResult(
    string Udid,
    ForgetOutcome Outcome,
    string? Via = null,
    string? Message = null)
{
    /// <summary>
    /// Whether the device forgot the host as a result of this operation.
    /// </summary>
    public bool Succeeded => Outcome == ForgetOutcome.Forgotten;
}
