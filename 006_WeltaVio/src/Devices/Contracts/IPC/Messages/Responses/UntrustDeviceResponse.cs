using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Responses;

/// <summary>
/// Result of an <see cref="Requests.UntrustDeviceRequest"/> — see <see cref="TrustDeviceResponse"/>
/// for the no-apology standard. <see cref="Via"/> is null for
/// <see cref="UntrustOutcome.NotTrusted"/> (no file to locate, or a host-file exception).
/// </summary>
[MessageContract]
public class UntrustDeviceResponse : ResponseBase
{
    public string DeviceUdid { get; set; } = string.Empty;

    public UntrustOutcome Outcome { get; set; }

    /// <summary>
    /// Null whenever Outcome is NotTrusted, so check it for null before showing where the record
    /// was removed from.
    /// </summary>
    public string? Via { get; set; }

    public string? Message { get; set; }
}
