using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Diagnostics;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Responses;

/// <summary>
/// Answers <see cref="Requests.GetDeviceLogRequest"/> with this service's own per-device capture
/// ring — or, when the request's <see cref="Requests.GetDeviceLogRequest.SinceUtc"/> had
/// already aged past this ring's retention, the Application event log's durable per-device record
/// of the same events. <see cref="Truncated"/> is true when either the requested count
/// exceeded what is still retained here/there, or the ring's capacity had already rolled past
/// events old enough to belong in this answer — so the caller never mistakes "N newest" for "all
/// of it".
/// </summary>
[MessageContract]
public class GetDeviceLogResponse : ResponseBase
{
    /// <summary>
    /// Comes either from the capture ring or from the event-log record, depending on how far back
    /// SinceUtc reached.
    /// </summary>
    public List<DeviceLogEntry> Entries { get; set; } = [];

    /// <summary>
    /// True whenever the list may be only the newest part of what was logged, so the report must
    /// not read Entries as complete.
    /// </summary>
    public bool Truncated { get; set; }
}
