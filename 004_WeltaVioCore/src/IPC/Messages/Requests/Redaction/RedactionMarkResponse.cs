/*
 * Reply shared by AddManualSpanRequest and AddWholeMessageRequest; Mark may be null.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class RedactionMarkResponse : ResponseBase
{
    public RedactionMarkDto? Mark { get; set; }
}
