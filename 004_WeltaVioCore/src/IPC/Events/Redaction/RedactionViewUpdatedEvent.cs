/*
 * Event identifying an updated redaction view and its chat by id only, without the changed view
 * data.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Events.Redaction;


[MessageContract(Version = "1.0.0")]
public class RedactionViewUpdatedEvent : EventBase
{
    public string ViewId { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
}
