using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Records an update deferral and re-checks. The supervisor clamps the requested deadline.
/// </summary>
[MessageContract(ResponseType = typeof(DeferUpdateResponse), Version = "1.0.0")]
public class DeferUpdateRequest : RequestBase
{
    /// <summary>UTC instant until which machine-wide deferral holds; clamped supervisor-side.</summary>
    public DateTime DeferUntilUtc { get; set; }
}
