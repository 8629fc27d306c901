using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// UI-to-service request to trust a presently-connected device. The
/// service must be running elevated; the response
/// carries a <see cref="WeltaVio.Devices.Contracts.Transport.TrustOutcome"/> that is never
/// collapsed into a softer status. Raw usbmuxd library state is deliberately NOT part of this
/// contract — the UI maps its own job state to the user-visible states.
/// </summary>
[MessageContract]
public class TrustDeviceRequest : RequestBase
{
    /// <summary>
    /// The UDID of the device to trust.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;
}
