using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Licensing;

namespace WeltaVio.Core.Events;

/// <summary>
/// IPC event carrying the derived license entitlement snapshot after a
/// license refresh, so the GUI can update its cached entitlement state
/// without polling.
/// </summary>
[MessageContract(Version = "1.0.0")]
public class LicenseRefreshedEvent : EventBase
{
    /// <summary>
    /// Set by the sender before publishing; the null-forgiving default means a freshly constructed
    /// event has no entitlement yet.
    /// </summary>
    public LicenseEntitlement Entitlement { get; set; } = null!;

    /// <summary>
    /// When the refresh occurred. UTC.
    /// </summary>
    public DateTime RefreshedAt { get; set; } = DateTime.UtcNow;
}
