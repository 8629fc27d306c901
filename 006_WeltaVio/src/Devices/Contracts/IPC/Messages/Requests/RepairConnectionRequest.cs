using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// UI-to-service request to silently repair a tethered-but-unreachable Apple stack (home device,
/// surface = this modal, silent-until-failure): the response is sent only after the repair attempt has fully
/// concluded -- primary cycle attempted, and at most one softer stack-restart fallback only if
/// that primary cycle already failed. Whether that all succeeded is carried by the
/// response's own base-class <see cref="IMessage.Success"/> field.
/// <para>
/// Deliberately no device selector of its own, exactly like
/// <see cref="ReissueTicketPageRequest"/>'s own no-udid precedent: the service
/// side already tracks, via its own periodic mux-connection observation, which
/// device currently needs this -- the UI never has to guess or pass one. Distinct from the
/// per-device <see cref="TriggerPairingRemediationMessage.RemediationAction.RepairLockdown"/> button
/// already in the pairing group (RepairService's diagnosis.json is that action's
/// own lockdownd-namespace trigger), which repairs the per-device lockdown-socket class of failure —
/// this one's usbmuxd-not-identifying class is a disjoint seam, so both stay available together.
/// </para>
/// </summary>
[MessageContract(ResponseType = typeof(RepairConnectionResponse), Version = "1.0.0")]
public class RepairConnectionRequest : RequestBase
{
}
