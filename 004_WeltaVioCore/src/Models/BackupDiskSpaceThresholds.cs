namespace WeltaVio.Core.Models;

/// <summary>
/// Backup disk-space threshold configuration, polled at <see cref="PollingIntervalSeconds"/>.
///
/// Within <see cref="CooldownMinutes"/>, a duplicate notification at
/// the same level for the same device is suppressed; a higher-level
/// crossing (e.g. Warning → Critical) always posts.
/// </summary>
public class BackupDiskSpaceThresholds
{
	/// <summary>Master switch. False => no warnings posted, no overlays rendered.</summary>
	public bool Enabled { get; set; } = true;

	/// <summary>Trigger the Warning level when free space drops below this many bytes. Defaults to 20 GB.</summary>
	public long WarningBytes { get; set; } = 20L * 1024 * 1024 * 1024;

	/// <summary>Trigger the Critical level when free space drops below this many bytes. Defaults to 5 GB.</summary>
	public long CriticalBytes { get; set; } = 5L * 1024 * 1024 * 1024;

	/// <summary>
	/// Trigger the Blocking level when free space drops below this many bytes.
	/// Defaults to 1 GB.
	/// </summary>
	public long BlockBytes { get; set; } = 1L * 1024 * 1024 * 1024;

	/// <summary>How often free space is polled while a backup is in progress (seconds).</summary>
	public int PollingIntervalSeconds { get; set; } = 60;

	/// <summary>Minimum time between repeat notifications for the same device at the same level (minutes). Higher-level crossings always post immediately.</summary>
	public int CooldownMinutes { get; set; } = 30;

	/// <summary>Startup grace period before the first check (seconds).</summary>
	public int StartupDelaySeconds { get; set; } = 5;
}
