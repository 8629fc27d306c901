using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models.Dtos;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Request to get extraction timings for a device.
/// </summary>
[MessageContract]
public class GetExtractionTimingsRequest : RequestBase
{
    /// <summary>
    /// The device UDID to query.
    /// </summary>
    [Required]
    public string Udid { get; set; } = string.Empty;
}

/// <summary>
/// Response containing extraction timings when available.
/// </summary>
[MessageContract]
public class GetExtractionTimingsResponse : ResponseBase
{
    /// <summary>
    /// The timing data, or null when no extraction timings exist.
    /// </summary>
    public ExtractionTimingsDto? Timings { get; set; }
}
