namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Result of asking the device to invalidate the desktop's pair
/// record. Pcsync's surface for showing this state to the user
/// is highly variable across platforms — on the Mac at least,
/// lockdown can stash a stale pair record from a previous trust
/// round that overwrites its own response (the
/// <c>lockdown_client_t</c> doubly-encrypted SSL context bug
/// where <c>SetValue</c> returns
/// <see cref="LockdownError.Success"/> locally without the device
/// actually committing).
///
/// For wireless-pair revocation specifically, the canonical
/// substitute is <see cref="ForgetOutcome"/> — it removes the host's
/// entry from <c>WirelessBuddyID</c>, which is the same effect
/// the user gets by deleting the pair record manually, but
/// works around the saturated-lockdown-client state. The
/// device's *next* handshake elsewhere will fail trust and
/// re-prompt the user.
/// </summary>
public enum UntrustOutcome
{
    /// <summary>
    /// Device accepted the untrust request and wrote
    /// <c>UntrustedHostBUID</c>.
    /// </summary>
    Untrusted,
    /// <summary>Lockdown could not be reached while sending untrust.</summary>
    Unreachable,
    /// <summary>Device rejected the untrust request.</summary>
    Failed,
    Success = Untrusted, Released = Untrusted, NotConnected = Unreachable, NoHandleHeld = Unreachable,
    Error = Failed
}
