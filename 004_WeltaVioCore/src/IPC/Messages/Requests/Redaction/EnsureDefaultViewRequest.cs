/*
 * Request naming a chat, answered with a RedactionViewResponse that carries one redaction view.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(RedactionViewResponse))]
public class EnsureDefaultViewRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
}


[MessageContract]
public class RedactionViewResponse : ResponseBase
{
    /// <summary>
    /// Nullable, so a response may carry no view.
    /// </summary>
    public RedactionViewDto? View { get; set; }
}
