namespace WeltaVio.Core.Models;

/// <summary>
/// Background update-check configuration.
/// </summary>
public class UpdateConfiguration
{
	/// <summary>Disable to skip update checks entirely.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary>Check the release feed this often (hours).</summary>
	public int PollIntervalHours { get; set; } = 6;

	/// <summary>Suppress update toasts until this moment ("Not now").</summary>
	public DateTime? DeferUntilUtc { get; set; }

	/// <summary>Last completed poll.</summary>
	public DateTime? LastCheckUtc { get; set; }

	/// <summary>Last version a toast was shown for.</summary>
	public string? LastNotifiedVersion { get; set; }

	/// <summary>
	/// Version staged for apply.
	/// </summary>
	public string? PendingApplyVersion { get; set; }

	/// <summary>
	/// Launch timestamp of the apply process.
	/// </summary>
	public DateTime? ApplyLaunchedUtc { get; set; }
}
