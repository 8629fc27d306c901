namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// The structured result of attempting to revoke a trust relationship with a device.
/// </summary>
/// <remarks>
/// Replaces the value-tuple return that <see cref="INativeBridge.UntrustDeviceAsync"/>
/// implementations routed through. See
/// <see cref="TrustOperationResult"/> for the rationale.
/// </remarks>
/// <param name="Udid">Device UDID the operation targeted.</param>
/// <param name="Outcome">Outcome of the operation.</param>
/// <param name="Via">
/// How the trust was actually removed, carried through so callers can tell whether the
/// device forgot the host outright.
/// </param>
/// <param name="Message">
/// Optional human-readable detail. On success carries the device-reported confirmation; on
/// failure carries a host-side reason.
/// </param>
public sealed record UntrustOperationResult(
    string Udid,
    UntrustOutcome Outcome,
    string? Via = null,
    string? Message = null)
{
    /// <summary>
    /// Whether the trust was removed as a result of this operation.
    /// </summary>
    public bool Succeeded => Outcome == UntrustOutcome.Untrusted;
}
