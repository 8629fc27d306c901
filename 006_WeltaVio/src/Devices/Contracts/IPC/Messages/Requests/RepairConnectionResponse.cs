using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Response to a <see cref="RepairConnectionRequest"/>. <see cref="ResponseBase.Success"/> here
/// carries the same "did the repair attempt as a whole succeed" answer every other request's own
/// response uses; the two flags below tell the caller what follow-up, if any, is still needed.
/// </summary>
public class RepairConnectionResponse : ResponseBase
{
    /// <summary>
    /// True when the repair attempt reported a failed mux cycle whose own verification then
    /// reported the device's phone record is still missing afterward — the caller should attempt
    /// the <c>RepairConnectionAsync</c> reconnect nudge. False
    /// on success, and on a failed cycle whose verification confirmed the record had reappeared
    /// (a transient miss that resolved on its own).
    /// </summary>
    public bool RequiresReconnect { get; set; }

    /// <summary>
    /// True only when THIS repair's own verification HAD confirmed the device reachable once
    /// already, and then found it gone anyway a moment later — the one outcome a USB Silent Reset
    /// can't help with (nothing to recover it as), distinct from the client-side reconnect
    /// nudge's own transient-miss filter; stays false for the plain
    /// "usbmuxd doesn't identify this cable at all" case.
    /// </summary>
    public bool RequiresReboot { get; set; }
}
