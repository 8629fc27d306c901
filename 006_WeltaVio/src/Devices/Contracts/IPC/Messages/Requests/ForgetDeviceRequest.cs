using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// UI-to-service request to drop the service's own in-memory knowledge of a device
/// ("Forget device (UI-managed)"). Does not remove host pair records or attempt
/// re-pairing — the host file lives under a machine boundary the service lives on beside the
/// library, and an untrusted client must not remove them on behalf of the user. Setting
/// <see cref="AlsoUntrust"/> additionally asks this (service) process to drop this machine's
/// trust of the device at its next boundary command.
/// </summary>
[MessageContract]
public class ForgetDeviceRequest : RequestBase
{
    /// <summary>
    /// The device UDID to forget.
    /// </summary>
    [Required]
    public string DeviceUdid { get; set; } = string.Empty;

    /// <summary>
    /// When true, ask the service to drop this machine's trust of the device at its next
    /// boundary command (after the forget's own own-state drop). A background word, not a
    /// modal — the response's own outcome says what really happened.
    /// </summary>
    public bool AlsoUntrust { get; set; }
}
