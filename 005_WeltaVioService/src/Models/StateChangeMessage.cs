using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Models;

/// <summary>
/// Represents a state change notification for status bar updates.
/// </summary>
public class StateChangeMessage
{
    /// <summary>
    /// Gets or sets the identifier of the device whose state changed.
    /// </summary>
    public required string DeviceUdid { get; set; }

    /// <summary>
    /// Gets or sets the previous state of the device.
    /// </summary>
    public DeviceState OldState { get; set; }

    /// <summary>
    /// Gets or sets the new state of the device.
    /// </summary>
    public DeviceState NewState { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of the state change.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
