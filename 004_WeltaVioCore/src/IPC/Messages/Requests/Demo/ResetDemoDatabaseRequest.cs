using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Demo;

/// <summary>
/// Destructive wipe + demo-seed of the active profile's data, for demo/debug testing.
/// </summary>
[MessageContract(ResponseType = typeof(ResetDemoDatabaseResponse))]
public class ResetDemoDatabaseRequest : RequestBase
{
}

/// <summary>
/// Carries readback so the caller can check the reset without another request.
/// </summary>
[MessageContract]
public class ResetDemoDatabaseResponse : ResponseBase
{
    /// <summary>Readback: total messages now present for the active profile.</summary>
    public int MessageCount { get; set; }

    /// <summary>UTC instant recorded with the wipe.</summary>
    public string ResetAtUtc { get; set; } = string.Empty;

    /// <summary>Formatted chat rows reported by the reset.</summary>
    public List<string> ChatRows { get; set; } = new();
}
