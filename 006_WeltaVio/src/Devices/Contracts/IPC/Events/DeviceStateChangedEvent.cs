/*
 * Versioned event carrying a device's current transport, connectivity, Wi-Fi Sync status and
 * optional snapshot, keyed by its own Udid.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Events;

[MessageContract(Version = "1.0.0")]
public class DeviceStateChangedEvent : EventBase
{
    /// <summary>
    /// Defaults to empty rather than null when left unset.
    /// </summary>
    public string Udid { get; set; } = string.Empty;
    public DeviceTransport Transport { get; set; }
    public DeviceConnectivity Connectivity { get; set; }
    public byte[]? NetworkAddress { get; set; }
    public string? Ip { get; set; }
    public WirelessSyncStatus WirelessSyncStatus { get; set; }
    public DeviceStateSnapshot? Snapshot { get; set; }
}
