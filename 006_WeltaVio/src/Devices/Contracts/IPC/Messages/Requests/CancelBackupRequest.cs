using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// UI-to-service request to resolve a stranded backup. The response is sent only after
/// every lifecycle client has settled to idle, the connection has returned to its pre-backup state, and the
/// abandoned backup directory is removed.
/// </summary>
[MessageContract(ResponseType = typeof(CancelBackupResponse), Version = "1.0.0")]
public class CancelBackupRequest : RequestBase
{
    /// <summary>
    /// The device UDID whose backup should be cancelled.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;
}

public class CancelBackupResponse : ResponseBase
{
    /// <summary>
    /// Nullable, so a reply may leave out the device; it is sent only after cleanup has fully
    /// finished.
    /// </summary>
    public string? DeviceUdid { get; set; }
}
