namespace WeltaVio.Core.Models;

/// <summary>
/// Configurable notification thresholds
/// </summary>
public class NotificationConfiguration
{
	/// <summary>
	/// Notification mode for successful backup completion
	/// </summary>
	public NotificationMode BackupComplete { get; set; }

	/// <summary>
	/// Notification mode for passcode required notifications
	/// </summary>
	public NotificationMode PasscodeRequired { get; set; } = NotificationMode.Reminder;

	/// <summary>
	/// Notification mode for backup errors
	/// </summary>
	public NotificationMode BackupError { get; set; } = NotificationMode.Toast;

	/// <summary>
	/// Notification mode for extraction errors
	/// </summary>
	public NotificationMode ExtractionError { get; set; } = NotificationMode.Toast;

	/// <summary>
	/// Notification mode for extraction success
	/// </summary>
	public NotificationMode ExtractionComplete { get; set; } = NotificationMode.Toast;

	/// <summary>
	/// Cooldown period for normal completion notifications in minutes
	/// </summary>
	public int CooldownMinutes { get; set; } = 5;
}
