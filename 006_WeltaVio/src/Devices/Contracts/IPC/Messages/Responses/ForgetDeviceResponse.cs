using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Responses;

/// <summary>
/// Result of a <see cref="Requests.ForgetDeviceRequest"/> — confirms the service's own
/// in-memory entries for the device were dropped. An attached-but-locked
/// device is carried as a live presence entry rather than silently dropped; <see
/// cref="Message"/> then says so, telling the user how to forget it for good.
/// </summary>
[MessageContract]
public class ForgetDeviceResponse : ResponseBase
{
    public string DeviceUdid { get; set; } = string.Empty;

    public bool Forgotten { get; set; }

    /// <summary>
    /// Nullable, so the response can leave out an untrust result; Forgotten alone reports whether
    /// the forget itself happened.
    /// </summary>
    public UntrustOutcome? UntrustOutcome { get; set; }

    /// <summary>
    /// Set when the device is kept as a live presence entry, to tell the user how to forget it for
    /// good.
    /// </summary>
    public string? Message { get; set; }
}
