namespace WeltaVio.Core.IPC.Messages;

public abstract class ResponseBase : MessageBase
{
    /// <summary>
    /// Defaults to false, so a response that never sets Success reads as a failure.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Structured error code for programmatic error handling.
    /// Examples: "DEVICE_BUSY", "NO_DEVICES", "DEVICE_DISCONNECTED"
    /// </summary>
    public string? ErrorCode { get; set; }
}
