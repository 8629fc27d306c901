namespace WeltaVio.Devices.Contracts.Diagnostics;

/// <summary>
/// One entry from this service's own per-device capture ring — the service-owned
/// replacement for the deleted document log's `device-{udid}.log` files (no Application event
/// log reader worked on this machine).
/// </summary>
public sealed class DeviceLogEntry
{
    /// <summary>
    /// Compared against GetDeviceLogRequest.SinceUtc, and only entries strictly newer than it are
    /// returned, so it must be UTC.
    /// </summary>
    public DateTime TimestampUtc { get; set; }

    /// <summary>"info" or "warn".</summary>
    public string Level { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Repeats the device id on each entry, so entries stay attributable even when several devices
    /// are combined.
    /// </summary>
    public string Udid { get; set; } = string.Empty;
}
