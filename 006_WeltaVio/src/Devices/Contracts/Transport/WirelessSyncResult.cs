namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Enabled is 0, the default. PreconditionUnknownProceed is meant to be handled like success, so
/// any switch must group it with Enabled and Disabled rather than with the rejections.
/// </summary>
public enum WirelessSyncResult
{
    /// <summary>Wireless sync enabled.</summary>
    Enabled,
    /// <summary>Wireless sync disabled.</summary>
    Disabled,

    /// <summary>
    /// Host is a desktop; the device wants the user to enable wireless
    /// sync from the device's own settings. The engine doesn't drive
    /// USB→WiFi tunnelling.
    /// </summary>
    RejectedGuideManually,
    /// <summary>Device is not USB-connected; set operations require an active USB session.</summary>
    NotConnectedViaUsb,

    /// <summary>
    /// Read threw — but the desktop accepted the intent (the lockdown
    /// session is established; we just couldn't observe the result).
    /// Most callers can treat this as "we asked, we don't know what
    /// the device decided," same handling as success since the source
    /// of truth is the device's own next read.
    /// </summary>
    PreconditionUnknownProceed,
    AlreadyEnabled = Enabled
}
