/*
 * Event naming a deleted redaction view by id, with its chat id rather than the full view.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Events.Redaction;


[MessageContract(Version = "1.0.0")]
public class RedactionViewDeletedEvent : EventBase
{
    public string ViewId { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
}
