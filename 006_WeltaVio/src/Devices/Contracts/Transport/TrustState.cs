namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Trust relationship between the desktop and a device.
/// </summary>
public enum TrustState
{
    /// <summary>
    /// Unknown is the default, 0, meaning trust has not been determined. It must not be treated as
    /// Untrusted.
    /// </summary>
    Unknown,
    Untrusted,
    Trusted,
    Paired = Trusted, Declined = Untrusted
}
