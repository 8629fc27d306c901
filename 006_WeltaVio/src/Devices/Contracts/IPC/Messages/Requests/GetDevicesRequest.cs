using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Request to get a list of all connected iOS devices.
/// </summary>
[MessageContract]
public class GetDevicesRequest : RequestBase
{
    /// <summary>
    /// An explicit empty constructor, so serializers can build the request with no parameters.
    /// </summary>
    public GetDevicesRequest() { }
}

/// <summary>
/// Response containing device information.
/// </summary>
[MessageContract]
public class GetDevicesResponse : ResponseBase
{
    /// <summary>
    /// List of device information.
    /// </summary>
    public List<DeviceInfo> Devices { get; set; } = [];
}
