namespace WeltaVio.Core.Models;

/// <summary>
/// Inter-process communication configuration
/// </summary>
public class IpcConfiguration
{
	/// <summary>
	/// Timeout for IPC client connections
	/// </summary>
	public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Timeout for IPC command execution
	/// </summary>
	public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Keep-alive interval for IPC connections
	/// </summary>
	public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(20);

	/// <summary>
	/// Throttle interval for status updates
	/// </summary>
	public TimeSpan StatusBroadcastThrottleInterval { get; set; } = TimeSpan.FromMilliseconds(200);

	/// <summary>
	/// Delay before retrying a failed connection
	/// </summary>
	public TimeSpan ConnectionRetryDelay { get; set; } = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Back-off delays between IPC reconnect attempts, indexed by attempt number.
	/// </summary>
	public int[] ReconnectionDelaysMs { get; set; } = [1000, 2000, 4000, 8000, 16000, 16000, 16000, 16000, 16000, 16000];
}
