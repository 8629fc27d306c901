/*
 * Event reporting that a named phase finished and how many seconds it took.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class PhaseCompletedEvent : EventBase
{
    public string Phase { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
}
