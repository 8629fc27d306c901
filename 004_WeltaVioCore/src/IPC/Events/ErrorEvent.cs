/*
 * Event carrying an error message text and an optional error code.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract]
public class ErrorEvent : EventBase
{
    public string Message { get; set; } = string.Empty;
    public string? Code { get; set; }
}
