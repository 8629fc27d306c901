/*
 * Versioned IPC event announcing a connected device: display identity (name, model, OS version),
 * connection time and last backup date, plus the same transport, connectivity, Wi-Fi Sync and
 * optional snapshot fields that the state-change event carries.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Events;

[MessageContract(Version = "1.0.0")]
public class DeviceConnectedEvent : EventBase
{
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public DateTime ConnectedAt { get; set; }
    public DateTime? LastBackupDate { get; set; }
    public DeviceTransport Transport { get; set; }
    public DeviceConnectivity Connectivity { get; set; }
    /// <summary>
    /// Nullable, like Ip below, so a message may carry either address form, both or neither.
    /// </summary>
    public byte[]? NetworkAddress { get; set; }
    public string? Ip { get; set; }
    public WirelessSyncStatus WirelessSyncStatus { get; set; }
    public DeviceStateSnapshot? Snapshot { get; set; }
}
