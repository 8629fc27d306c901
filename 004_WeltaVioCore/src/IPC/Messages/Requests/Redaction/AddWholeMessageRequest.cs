/*
 * Carries a view id and message id; the contract attribute pairs it with RedactionMarkResponse.
 */
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(RedactionMarkResponse))]
public class AddWholeMessageRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
}
