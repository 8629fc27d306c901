using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.IPC.Messages;

/// <summary>
/// Timestamp is taken in UTC at construction, not at send time. DeviceUdid and Device are both
/// optional, and either may be null.
/// </summary>
public abstract class EventBase : MessageBase
{
    /// <summary>
    /// This initialiser runs on every construction, including deserialisation, unless the payload
    /// supplies a value.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? DeviceUdid { get; set; }

    /// <summary>
    /// Full Device object with Transport field, included for WiFi devices
    /// so the client can distinguish USB vs WiFi without inferring
    /// from the UDID suffix convention.
    /// </summary>
    public Device? Device { get; set; }
}
