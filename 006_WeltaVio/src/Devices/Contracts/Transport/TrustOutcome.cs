namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Trusted is 0, so a default-initialised outcome claims trust. NeedsUnlock and UserDenied share
/// the same end state, and only TimedOut and Failed suggest a retry, each with a different retry
/// strategy.
/// </summary>
public enum TrustOutcome
{
    /// <summary>
    /// Pair record wrote and was verified via <c>LockdownProbe</c>
    /// on <see cref="DeviceTransport.WiFi"/>. Caller can now read
    /// wireless-specific keys via <c>probe.Raw(…)</c>.
    /// </summary>
    Trusted,

    /// <summary>
    /// The user declined the on-device trust prompt or unlock
    /// dialog. The pair record was not committed; the previous
    /// device trust state is unchanged.
    /// </summary>
    NeedsUnlock,

    /// <summary>
    /// The user explicitly tapped "Don't Trust" on the device's
    /// trust prompt. Same final state as <see cref="NeedsUnlock"/>
    /// but a separate code so UI can open a help dialog explaining
    /// what happened.
    /// </summary>
    UserDenied,

    /// <summary>
    /// No device response within <see cref="
    /// Devices.Contracts.Configuration.UsbmuxdConfig.ConnectTimeoutMs"/>
    /// + drain budget. The device may not have received the
    /// pair record yet (uploadPairRecord on lockdownd socket
    /// can race with INIT_DEVICE). Caller should retry once.
    /// </summary>
    TimedOut,

    /// <summary>
    /// The user had a valid device out of reach (device moved
    /// on WiFi, restarted, or mDNS reply lost between enumerate
    /// and trust). Caller should retry with a fresh enumerate
    /// pass; the device may come back.
    /// </summary>
    Failed,
    Success = Trusted, NotUnlocked = NeedsUnlock, Declined = UserDenied, Error = Failed
}
