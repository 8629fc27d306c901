/*
 * Event signalling that auto-redact matches changed within the chat identified by ChatId.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events.Redaction;


[MessageContract(Version = "1.0.0")]
public class AutoRedactMatchesChangedEvent : EventBase
{
    public string ChatId { get; set; } = string.Empty;
}
