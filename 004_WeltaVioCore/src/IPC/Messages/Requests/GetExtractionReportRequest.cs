using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Fetches the full extraction report for the supervisor's most recent extraction.
/// </summary>
[MessageContract]
public class GetExtractionReportRequest : DeviceQueryRequest
{
}
