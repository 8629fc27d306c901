using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class StateChangeEvent : EventBase
{
    /// <summary>
    /// States are plain strings; both default to empty.
    /// </summary>
    public string OldState { get; set; } = string.Empty;
    public string NewState { get; set; } = string.Empty;
    /// <summary>
    /// Null when the transition is not caused by an error.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Time (UTC) at which NewState was entered, at the moment this transition was emitted.
    /// Null for machines without time accounting.
    /// </summary>
    public DateTime? StateEntryTime { get; set; }
}
