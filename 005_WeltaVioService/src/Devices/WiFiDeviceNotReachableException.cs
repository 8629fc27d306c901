namespace WeltaVio.Service.Devices;

/// <summary>
/// Thrown when a device cannot be reached for a backup connection: no transport at all, a
/// Wi-Fi-only device without a usable network address, a Wi-Fi lockdown open that failed, or a
/// device that did not come back on Wi-Fi within the resume window.
/// </summary>
public sealed class WiFiDeviceNotReachableException : Exception
{
    public WiFiDeviceNotReachableException(string udid, string message) : base(message) => Udid = udid;

    public WiFiDeviceNotReachableException(string udid, string message, Exception innerException)
        : base(message, innerException) => Udid = udid;

    /// <summary>The device that could not be reached.</summary>
    public string Udid { get; }
}
