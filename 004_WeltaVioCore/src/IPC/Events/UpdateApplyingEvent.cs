using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;

/// <summary>Shell→Core — the user accepted the offered update, and the Shell
/// is now cascading the restart to Core.</summary>
[MessageContract(Version = "1.0.0")]
public class UpdateApplyingEvent : EventBase
{
    /// <summary>
    /// Should match the Version of the UpdateAvailableEvent being applied.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Identifier for this one apply attempt, distinct from the version.
    /// </summary>
    public string ApplyId { get; set; } = string.Empty;
}
