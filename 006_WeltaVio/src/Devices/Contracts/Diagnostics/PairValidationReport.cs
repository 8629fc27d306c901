namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// The result of one user-invoked pairing test — a module-level record:
/// the identity reading plus which existing mechanism was actually exercised and how it
/// fared, per the accepted framing, that a "test" means exercising the service's actual
/// per-connection machinery.
/// <para>
/// <see cref="Outcome"/> reads the single transition-written source of truth
/// (<c>HealthState.Pairing</c>, set by the pair-poll loop's own transition branch); see
/// <see cref="PairValidationOutcome"/>. When no device was connected at the start it is
/// <see cref="PairValidationOutcome.DeviceNotConnected"/>.
/// </para>
/// </summary>
public sealed record PairValidationReport(
    DeviceIdentityReport Identity,
    bool? ServiceStartOk,
    string? ServiceStartError,
    PairValidationOutcome Outcome);

/// <summary>
/// What a pairing test actually answered, without inflating "validated" past what was checked:
/// <list type="bullet">
///   <item><see cref="PairingAuthoritative"/> — the connection-open exchange
///   (<c>VerifyPairRecord</c>/<c>ValidatePair</c> legs) said the phone accepted the host's pair
///   record.</item>
///   <item><see cref="MuxAccountedOnly"/> — the device was connected, but nothing in the checked
///   path answered either way: usbmuxd alone had already accounted for its presence
///   (<c>HealthState.Pairing</c> was still <c>Connected</c> at read time), so this is
///   explicitly NOT pairing validation — its badge stays grey.</item>
///   <item><see cref="PairingUnconfirmed"/> — the device was connected, but the handshake's own
///   <c>VerifyPairRecord</c>/<c>ValidatePair</c> reads failed with a non-pairing reason (the
///   "No device connected" class), so this runtime could not confirm pairing either way —
///   rendered as its own "Pairing: unconfirmed" badge and explicitly NOT conflated with
///   <see cref="PreservedUnrecognized"/>. Grey, like <see cref="MuxAccountedOnly"/>, and equally not
///   pairing validation.</item>
///   <item><see cref="PreservedUnrecognized"/> — transition-preserved: the device failed its
///   read with <c>HealthReason.MissingPairRecord</c> while lockdown socket-linking is
///   completing, so the badge kept its last trusted value.</item>
///   <item><see cref="DeviceNotConnected"/> — no device was connected at test time.</item>
/// </list>
/// </summary>
public enum PairValidationOutcome
{
    /// <summary>
    /// The only value meaning the phone accepted the host's pair record. Every other member must
    /// never show as validated.
    /// </summary>
    PairingAuthoritative,
    /// <summary>
    /// Grey badge: usbmuxd accounting for the device is not pairing validation, even though it is
    /// connected.
    /// </summary>
    MuxAccountedOnly,
    /// <summary>
    /// Grey badge, shown separately from PreservedUnrecognized: the handshake reads failed for a
    /// reason unrelated to pairing.
    /// </summary>
    PairingUnconfirmed,
    /// <summary>
    /// The badge keeps its last trusted value while lockdown linking completes after a
    /// MissingPairRecord read failure.
    /// </summary>
    PreservedUnrecognized,
    /// <summary>
    /// Chosen when no device was connected when the test started; the identity fields then carry no
    /// live reading.
    /// </summary>
    DeviceNotConnected
}
