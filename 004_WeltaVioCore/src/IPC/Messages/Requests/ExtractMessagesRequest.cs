using System.ComponentModel.DataAnnotations;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Triggers message extraction in the host process for one paired device.
/// </summary>
[MessageContract]
public class ExtractMessagesRequest : RequestBase
{
    /// <summary>
    /// Device UDID to scope extraction to a single paired device.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;
}
