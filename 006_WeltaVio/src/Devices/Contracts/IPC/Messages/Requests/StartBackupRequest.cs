using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Request to manually start a backup for a connected device.
/// </summary>
[MessageContract]
public class StartBackupRequest : RequestBase
{
    /// <summary>
    /// The UDID of the device to back up.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;

    /// <summary>
    /// Whether to run a full rather than an incremental backup.
    /// </summary>
    public bool FullBackup { get; set; }
}
