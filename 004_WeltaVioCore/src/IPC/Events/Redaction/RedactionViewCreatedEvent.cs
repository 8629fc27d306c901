/*
 * Event carrying a created redaction view; null! leaves View null until a sender assigns it.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Events.Redaction;


[MessageContract(Version = "1.0.0")]
public class RedactionViewCreatedEvent : EventBase
{
    public RedactionViewDto View { get; set; } = null!;
}
