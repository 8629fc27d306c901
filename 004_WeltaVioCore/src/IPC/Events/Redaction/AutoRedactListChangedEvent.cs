/*
 * Event announcing that the auto-redact list changed, carrying only the new total count.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Events.Redaction;


[MessageContract(Version = "1.0.0")]
public class AutoRedactListChangedEvent : EventBase
{
    public int TotalCount { get; set; }
}
