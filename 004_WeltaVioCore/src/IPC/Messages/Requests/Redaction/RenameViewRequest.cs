using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class RenameViewRequest : RequestBase
{
    /// <summary>
    /// Identifies the view to rename; the response carries no data.
    /// </summary>
    public string ViewId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty; the request shape places no limit on it.
    /// </summary>
    public string NewName { get; set; } = string.Empty;
}


/// <summary>
/// Shared by every redaction mutation request that needs no payload in reply.
/// </summary>
[MessageContract]
public class EmptyRedactionResponse : ResponseBase
{
    // Empty response for mutation operations. The client listens for the corresponding Event to confirm the action completed.
}
