using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Responses;

/// <summary>
/// Result of a <see cref="Requests.TrustDeviceRequest"/> — surfaces <see cref="TrustOutcome"/>
/// verbatim, per the no-apology-for-limits standard; never translated into
/// a softer status.
/// </summary>
[MessageContract]
public class TrustDeviceResponse : ResponseBase
{
    public string DeviceUdid { get; set; } = string.Empty;

    /// <summary>
    /// Passed through exactly as the service produced it; the UI must not turn it into a softer
    /// status.
    /// </summary>
    public TrustOutcome Outcome { get; set; }

    public string? Message { get; set; }
}
