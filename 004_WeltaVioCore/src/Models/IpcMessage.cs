namespace WeltaVio.Core.Models;

/// <summary>
/// Request or response message for native platform interop.
/// </summary>
public class IpcMessage
{
    /// <summary>
    /// Unique message identifier for request/response correlation.
    /// </summary>
    public required string MessageId { get; set; }

    /// <summary>
    /// Command name (e.g., "enumerate_devices", "start_backup").
    /// </summary>
    public required string Command { get; set; }

    /// <summary>
    /// Command parameters as key-value pairs.
    /// </summary>
    public Dictionary<string, object>? Parameters { get; set; }

    /// <summary>
    /// Message timestamp for latency tracking.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
