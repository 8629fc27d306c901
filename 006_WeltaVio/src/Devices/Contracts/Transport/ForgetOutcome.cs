namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Result of asking the device to remove the desktop from its
/// <c>WirelessBuddyID</c>. The canonical revocation path: the
/// device reads its own <c>WirelessBuddyID</c> dictionary, removes
/// the entry matching the host's BUID, and writes
/// <c>WirelessHosts</c> + <c>WirelessBuddyID</c> back. On a real
/// iPhone path the device's wireless-sync infrastructure respects
/// this edit because the daemon re-reads the dictionary on its
/// next session.
/// </summary>
public enum ForgetOutcome
{
    /// <summary>Device acknowledged the forget request.</summary>
    Forgotten,
    /// <summary>Device rejected the forget request or did not acknowledge it.</summary>
    Failed,
    Success = Forgotten, Error = Failed
}
