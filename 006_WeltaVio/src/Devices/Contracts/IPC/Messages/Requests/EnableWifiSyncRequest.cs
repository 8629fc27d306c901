using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Transport;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Request to restore and confirm iPhone Wi-Fi Sync for a device.
/// </summary>
[MessageContract]
public class EnableWifiSyncRequest : RequestBase
{
    /// <summary>
    /// The device UDID.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;
}

/// <summary>
/// Response to Wi-Fi Sync setup request - returns the device's iPhone Wi-Fi Sync status.
/// </summary>
[MessageContract]
public class EnableWifiSyncResponse : ResponseBase
{
    /// <summary>
    /// The device UDID.
    /// </summary>
    public string DeviceUdid { get; set; } = string.Empty;

    /// <summary>
    /// The verified result of restoring and confirming iPhone Wi-Fi Sync.
    /// </summary>
    public WirelessSyncResult Result { get; set; }
}
