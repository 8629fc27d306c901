namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// One device's result of a Wi-Fi reach round: the address it was found at (or last known at),
/// whether lockdown answered there now, whether that lockdown accepted the host's pair record
/// (null when nothing answered), and whether the device was held because a backup was running.
/// </summary>
internal sealed record WifiReachOutcome(string? Ip, bool IsReachableNow, bool? Trusted, bool HeldByBackup);
