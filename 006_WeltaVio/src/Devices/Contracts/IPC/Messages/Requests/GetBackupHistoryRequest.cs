using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models.Dtos;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Gets the common backup-history log for a device.
/// </summary>
[MessageContract]
public class GetBackupHistoryRequest : RequestBase
{
    /// <summary>
    /// The device UDID to retrieve backup history for.
    /// </summary>
    [Required]
    public string Udid { get; set; } = string.Empty;

    /// <summary>
    /// Maximum number of entries to return. If 0, returns all.
    /// </summary>
    public int Limit { get; set; }
}

/// <summary>
/// Response containing backup history entries.
/// </summary>
[MessageContract]
public class GetBackupHistoryResponse : ResponseBase
{
    /// <summary>
    /// The backup history entries, most recent first.
    /// </summary>
    public List<BackupHistoryDto> Entries { get; set; } = [];
}
