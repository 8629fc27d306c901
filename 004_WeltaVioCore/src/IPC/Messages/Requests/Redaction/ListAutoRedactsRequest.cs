/*
 * Request with no parameters, answered by a list of auto-redact string DTOs.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(ListAutoRedactsResponse))]
public class ListAutoRedactsRequest : RequestBase { }

[MessageContract]
public class ListAutoRedactsResponse : ResponseBase
{
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<AutoRedactStringDto> AutoRedacts { get; set; } = new();
}
