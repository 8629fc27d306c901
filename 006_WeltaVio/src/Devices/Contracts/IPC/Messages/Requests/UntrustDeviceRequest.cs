using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// UI-to-service request to remove this machine/user's pair record for a device
/// — the compound lockdownd+service forget; local removal first, then a
/// best-effort lockdownd <c>Unpair</c> undo if the device is still reachable. A failed local
/// removal is refused and the lockdownd counterpart is not invoked. "Should locate before
/// removal," never "should refuse" for an undetermined location: no-file (nothing to remove) and
/// host-file exception (cannot locate safely) both return
/// <see cref="WeltaVio.Devices.Contracts.Transport.UntrustOutcome.NotTrusted"/> rather than a
/// special failure outcome.
/// </summary>
[MessageContract]
public class UntrustDeviceRequest : RequestBase
{
    /// <summary>
    /// The UDID of the device to untrust.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;
}
