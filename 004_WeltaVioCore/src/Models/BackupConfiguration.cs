namespace WeltaVio.Core.Models;

/// <summary>
/// Backup operation configuration parameters
/// </summary>
public class BackupConfiguration
{
	/// <summary>Default for <see cref="UsbPreparingStallThresholdSec"/>.</summary>
	public const int DefaultUsbPreparingStallThresholdSec = 600;

	/// <summary>Floor for <see cref="UsbPreparingStallThresholdSec"/>. Normalize() rewrites below this.</summary>
	public const int UsbPreparingStallThresholdMinSec = 180;

	/// <summary>Ceiling for <see cref="UsbPreparingStallThresholdSec"/>.</summary>
	public const int UsbPreparingStallThresholdMaxSec = 1800;

	/// <summary>Default for <see cref="UsbVersionExchangeBoundSec"/>.</summary>
	public const int DefaultUsbVersionExchangeBoundSec = 35;

	/// <summary>Default for <see cref="UsbPreparingHardCapSec"/>.</summary>
	public const int DefaultUsbPreparingHardCapSec = 1200;

	/// <summary>Floor for <see cref="UsbPreparingHardCapSec"/>.</summary>
	public const int UsbPreparingHardCapMinSec = 900;

	/// <summary>Ceiling for <see cref="UsbPreparingHardCapSec"/>.</summary>
	public const int UsbPreparingHardCapMaxSec = 3600;

	/// <summary>Default for <see cref="UsbInTransferHardCapSec"/>.</summary>
	public const int DefaultUsbInTransferHardCapSec = 300;

	/// <summary>Floor for <see cref="UsbInTransferHardCapSec"/>.</summary>
	public const int UsbInTransferHardCapMinSec = 120;

	/// <summary>Ceiling for <see cref="UsbInTransferHardCapSec"/>.</summary>
	public const int UsbInTransferHardCapMaxSec = 1200;

	/// <summary>Default for <see cref="UsbWriteBoundSec"/>.</summary>
	public const int DefaultUsbWriteBoundSec = 60;

	/// <summary>Default for <see cref="PasscodeWaitMaxSec"/>. Five minutes.</summary>
	public const int DefaultPasscodeWaitMaxSec = 300;

	/// <summary>
	/// Default for <see cref="KeepSetBrowseTimeoutSec"/>.
	/// </summary>
	public const int DefaultKeepSetBrowseTimeoutSec = 20;

	/// <summary>Per-retry escalation multipliers applied to <see cref="BackupFailureRetryInterval"/>.</summary>
	public static ReadOnlySpan<int> FailureRetryEscalationMultipliers => [1, 2, 5, 15];

	/// <summary>
	/// Retire the legacy backup history JSON file. Defaults false.
	/// </summary>
	public bool RetireBackupHistoryJson { get; set; }

	/// <summary>Per-retry delay multipliers for the empty-reply finish backoff ladder.</summary>
	public static ReadOnlySpan<int> WiFiEmptyReplyFinBackoffMultipliers => [1, 2, 4, 6, 9, 9, 9];

	/// <summary>
	/// Normalizes backup configuration values that are outside their legitimate range. Returns the actions taken so the
	/// caller can log them.
	///
	/// Rewrites stall-threshold values below the <see cref="UsbPreparingStallThresholdMinSec"/> floor.
	/// </summary>
	public static IReadOnlyList<string> Normalize(ServiceConfiguration config)
	{
		// Normalize mutates the Backup block of the passed configuration in place and also reports
		// what it changed.
		ArgumentNullException.ThrowIfNull(config);

		// An empty list means nothing was rewritten.
		var actions = new List<string>();

		// The original value is captured before any rewrite so the log message can show what was
		// replaced.
		var stallSec = config.Backup.UsbPreparingStallThresholdSec;
		// Only the floor is enforced here; values above UsbPreparingStallThresholdMaxSec pass
		// through unchanged, as do the hard-cap settings, which are never checked against their
		// bounds here.
		if (stallSec < UsbPreparingStallThresholdMinSec)
		{
			// A too-low value is reset to the default of 600 seconds, not raised to the 180-second
			// floor. Example: 60 becomes 600, not 180.
			config.Backup.UsbPreparingStallThresholdSec = DefaultUsbPreparingStallThresholdSec;
			actions.Add($"Backup.UsbPreparingStallThresholdSec {stallSec}s -> {DefaultUsbPreparingStallThresholdSec}s " +
				"(below the " + UsbPreparingStallThresholdMinSec + "s floor; a legitimate multi-minute Preparing diff " +
				"would be interrupted). #2195/#2197");
		}

		// Calling Normalize again on the same configuration yields an empty list, since 600
		// already clears the floor.
		return actions;
	}

	// ==================== Transport-agnostic knobs ====================

	/// <summary>Delay between device detection and backup start.</summary>
	public TimeSpan DeviceStabilizationDelay { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>Default maximum time to wait for user to enter passcode.</summary>
	public TimeSpan PasscodeTimeout { get; set; } = TimeSpan.FromMinutes(3);

	/// <summary>Default time between automatic backups for a device.</summary>
	public TimeSpan DefaultBackupInterval { get; set; } = TimeSpan.FromHours(24);

	/// <summary>Default time to wait before retrying a failed backup.</summary>
	public TimeSpan BackupFailureRetryInterval { get; set; } = TimeSpan.FromMinutes(15);

	/// <summary>Enable validation of device state (e.g., unlock status) before backing up.</summary>
	public bool EnableStateValidation { get; set; } = true;

	// ==================== USB stall bounds ====================

	/// <summary>How long a backup can go without input from the device before it is considered a possible stall.</summary>
	public TimeSpan InactivityTimeout { get; set; } = TimeSpan.FromMinutes(5);

	/// <summary>Reconnect window in seconds.</summary>
	public int ReconnectWindowSeconds { get; set; } = 60;

	/// <summary>
	/// USB-only preparation stall threshold (seconds since device went silent).
	/// Bounded [<see cref="UsbPreparingStallThresholdMinSec"/>, <see cref="UsbPreparingStallThresholdMaxSec"/>].
	/// </summary>
	public int UsbPreparingStallThresholdSec { get; set; } = DefaultUsbPreparingStallThresholdSec;

	/// <summary>
	/// USB-only hard deadline for the version exchange.
	/// </summary>
	public int UsbVersionExchangeBoundSec { get; set; } = DefaultUsbVersionExchangeBoundSec;

	/// <summary>
	/// USB-only hard deadline for the Preparing phase.
	/// </summary>
	public int UsbPreparingHardCapSec { get; set; } = DefaultUsbPreparingHardCapSec;

	/// <summary>
	/// USB-only hard deadline for the in-transfer phase.
	/// </summary>
	public int UsbInTransferHardCapSec { get; set; } = DefaultUsbInTransferHardCapSec;

	/// <summary>
	/// USB inter-message silence bound.
	/// </summary>
	public int UsbInactivityTimeoutSec { get; set; } = 45;

	/// <summary>
	/// USB-only inter-message silence bound after the product version exchange.
	/// </summary>
	public int UsbInterMessageSilenceBoundSec { get; set; } = 30;

	/// <summary>
	/// USB-only writing-phase inactivity bound.
	/// </summary>
	public int UsbWriteBoundSec { get; set; } = DefaultUsbWriteBoundSec;

	/// <summary>Watchdog bound for the SSL handshake in seconds.</summary>
	public int SslHandshakeWatchdogSec { get; set; } = 60;

	/// <summary>Grace window before suppressing the "type passcode" notification.</summary>
	public int PasscodeGraceWindowSec { get; set; } = 120;

	/// <summary>Absolute hard cap on a single passcode wait.</summary>
	public int PasscodeWaitMaxSec { get; set; } = DefaultPasscodeWaitMaxSec;

	/// <summary>
	/// Wall-clock budget (seconds) for the keep-set browse phase. At the budget the browse is
	/// abandoned and the backup continues on a best-effort basis.
	/// </summary>
	public int KeepSetBrowseTimeoutSec { get; set; } = DefaultKeepSetBrowseTimeoutSec;

	/// <summary>In-pass resume budget.</summary>
	public int ReconnectResumeBudget { get; set; } = 5;

	/// <summary>Safety valve against repeated reconnect/resume cycles.</summary>
	public int ReconnectResumeHardCap { get; set; } = 100;

	/// <summary>Disk-space threshold configuration. See <see cref="BackupDiskSpaceThresholds"/>.</summary>
	public BackupDiskSpaceThresholds DiskSpaceThresholds { get; set; } = new();

	/// <summary>
	/// Maximum retries on an empty reply after the product version exchange. Combined with
	/// <see cref="WiFiEmptyReplyFinBackoffMultipliers"/>.
	/// </summary>
	public int WiFiEmptyReplyFinRetryCount { get; set; } = 7;

	/// <summary>
	/// Base delay between empty-reply retries, scaled per retry by
	/// <see cref="WiFiEmptyReplyFinBackoffMultipliers"/>.
	/// </summary>
	public TimeSpan WiFiEmptyReplyFinBackoff { get; set; } = TimeSpan.FromSeconds(5);

	/// <summary>
	/// Maximum resume passes for one device backup intent.
	/// </summary>
	public int MaxDeviceLockResumes { get; set; } = 12;

	/// <summary>
	/// Enables re-trust recovery for devices without an escrow keybag. Defaults true.
	/// </summary>
	public bool EnableEscrowReTrustRecovery { get; set; } = true;

	/// <summary>
	/// Maximum retries after a transient connection drop.
	/// </summary>
	public int WiFiTransientDropRetryCount { get; set; } = 3;

	/// <summary>
	/// Base delay between transient-drop retries.
	/// </summary>
	public TimeSpan WiFiTransientDropBackoff { get; set; } = TimeSpan.FromSeconds(3);

	/// <summary>
	/// Number of consecutive version-exchange failures before a host-side cool-off is written.
	/// </summary>
	public int WiFiVersionExchangePinThreshold { get; set; } = 2;

	/// <summary>
	/// Cool-off duration written when <see cref="WiFiVersionExchangePinThreshold"/> is reached.
	/// </summary>
	public TimeSpan WiFiVersionExchangePinCooldown { get; set; } = TimeSpan.FromDays(7);

	/// <summary>
	/// Allow falling back to usbmuxd relay attempts. Defaults true.
	/// </summary>
	public bool EnableUsbmuxRelayFailover { get; set; } = true;
}
