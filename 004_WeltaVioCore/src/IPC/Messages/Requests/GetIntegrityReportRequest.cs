using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Requests the per-chat integrity summary from the supervisor — the data behind the Integrity tab,
/// scoped to the device named by <see cref="DeviceQueryRequest.DeviceUdid"/>.
/// </summary>
[MessageContract]
public class GetIntegrityReportRequest : DeviceQueryRequest
{
    /// <summary>
    /// When set, narrows the report to this integrity status. Null for the unnarrowed report.
    /// </summary>
    public IntegrityStatus? StatusFilter { get; set; }
}
