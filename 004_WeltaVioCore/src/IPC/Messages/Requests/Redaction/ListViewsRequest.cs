/*
 * Request taking a chat id and answered with that chat's redaction views as RedactionViewDto
 * items.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(ListViewsResponse))]
public class ListViewsRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false when the sender omits it.
    /// </summary>
    public bool IncludeArchived { get; set; }
}

[MessageContract]
public class ListViewsResponse : ResponseBase
{
    public List<RedactionViewDto> Views { get; set; } = new();
}
