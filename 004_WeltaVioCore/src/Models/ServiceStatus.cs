namespace WeltaVio.Core.Models;

/// <summary>
/// Service status information
/// </summary>
public class ServiceStatus
{
	/// <summary>
	/// Whether the service is currently running
	/// </summary>
	public bool IsRunning { get; set; }

	/// <summary>
	/// When the service was started
	/// </summary>
	public DateTime StartedAt { get; set; }

	/// <summary>
	/// Number of devices currently connected
	/// </summary>
	public int ConnectedDevicesCount { get; set; }

	/// <summary>
	/// Number of backup operations currently in progress
	/// </summary>
	public int ActiveBackupsCount { get; set; }
}
