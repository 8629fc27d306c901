namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// The structured result of attempting to create a trust relationship with a device.
/// </summary>
/// <remarks>
/// Replaces the value-tuple return (<c>(Success, Message)</c>) that
/// <see cref="INativeBridge.TrustDeviceAsync"/> implementations routed through. A positional
/// <c>record</c> carries the same information but gets <c>Deconstruct</c>, named members,
/// <c>ToString</c>, and value equality.
/// </remarks>
/// <param name="Udid">Device UDID the operation targeted.</param>
/// <param name="Outcome">Outcome of the operation.</param>
/// <param name="Message">
/// Optional human-readable detail. On success carries the device-reported confirmation; on
/// failure carries a host-side reason.
/// </param>
public sealed record TrustOperationResult(
    string Udid,
    TrustOutcome Outcome,
    string? Message = null)
{
    /// <summary>
    /// Whether the device is trusted as a result of this operation.
    /// </summary>
    public bool Succeeded => Outcome == TrustOutcome.Trusted;
}
