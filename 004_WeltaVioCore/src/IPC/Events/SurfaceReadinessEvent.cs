using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;

/// <summary>
/// Shell→Core signal that a surface (native shell) has realized — contentRendered for
/// Desktop, windowReady for Chrome.
/// </summary>
[MessageContract(Version = "1.0.0")]
public class SurfaceReadinessEvent : EventBase
{
    /// <summary>
    /// Surface readiness milestone identifier ("desktop" or "chrome").
    /// String (not enum) to survive renames without breaking wire contract.
    /// </summary>
    public string SurfaceId { get; set; } = string.Empty;

    /// <summary>
    /// Whether the surface has realized (content rendered for desktop, window initialized for chrome).
    /// </summary>
    public bool Realized { get; set; }
}
