using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models;

/// <summary>
/// Unified configuration model for both CLI and Service
/// </summary>
public class ServiceConfiguration
{
	/// <summary>
	/// Enable debug logging (equivalent to --debug flag)
	/// </summary>
	public bool EnableDiagnosticLogging { get; set; } = false;

	/// <summary>
	/// Enable SMS/message extraction after backup (equivalent to --extract flag)
	/// </summary>
	public bool EnableExtraction { get; set; } = false;

	/// <summary>
	/// Automatically back up iOS devices when detected (service only)
	/// </summary>
	public bool EnableAutoBackup { get; set; } = true;

	/// <summary>
	/// Delay before an automatic backup starts (service only)
	/// </summary>
	public TimeSpan AutoBackupDelay { get; set; } = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Show Windows toast notifications (service only)
	/// </summary>
	public bool ShowNotifications { get; set; } = true;

	/// <summary>
	/// Specific port for hosting the Web server. Null means no fixed port.
	/// </summary>
	public int? Port { get; set; } = null;

	/// <summary>
	/// Include link previews in chat renders (CLI and Service).
	/// </summary>
	public bool EnableLinkPreviews { get; set; } = false;

	/// <summary>
	/// Minimum log level
	/// </summary>
	public Microsoft.Extensions.Logging.LogLevel MinimumLogLevel { get; set; } = Microsoft.Extensions.Logging.LogLevel.Information;

	/// <summary>
	/// USB multiplexer mode.
	/// </summary>
	public UsbMuxMode UsbMux { get; set; }

	/// <summary>
	/// Debounce delay for configuration file changes (service only)
	/// </summary>
	public TimeSpan ConfigurationFileDebounceDelay { get; set; } = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// Backup operation configuration parameters
	/// </summary>
	public BackupConfiguration Backup { get; set; } = new();

	/// <summary>
	/// Inter-process communication configuration
	/// </summary>
	public IpcConfiguration Ipc { get; set; } = new();

	/// <summary>
	/// Standard logging configuration
	/// </summary>
	public LoggingConfiguration Logging { get; set; }

	/// <summary>
	/// File system storage paths
	/// </summary>
	public StorageConfiguration Storage { get; set; } = new();

	/// <summary>
	/// Notification configuration
	/// </summary>
	public NotificationConfiguration Notifications { get; set; } = new();

	/// <summary>
	/// Update check and deferral configuration.
	/// </summary>
	public UpdateConfiguration Updates { get; set; } = new();

	/// <summary>
	/// Device state validation settings
	/// </summary>
	public DeviceStateConfiguration DeviceState { get; set; } = new();

	/// <summary>
	/// Diagnostic logging configuration
	/// </summary>
	public DiagnosticsConfiguration Diagnostics { get; set; } = new();

	/// <summary>
	/// Experimental feature flags.
	/// </summary>
	public ExperimentalConfiguration Experimental { get; set; } = new();

	/// <summary>
	/// Web session preferences (theme, toggle states, image scale).
	/// </summary>
	public WebSessionConfiguration WebSession { get; set; } = new();

	/// <summary>
	/// GUI window geometry and state.
	/// </summary>
	public WindowBoundsConfiguration WindowBounds { get; set; } = new();

	/// <summary>
	/// Creates a copy with a replacement <see cref="Storage"/> block.
	/// </summary>
	public ServiceConfiguration WithStorage(StorageConfiguration storage)
	{
		// A null block is rejected up front so the copy never ends up with a null Storage.
		ArgumentNullException.ThrowIfNull(storage);
		// MemberwiseClone is shallow: the copy shares Backup, Ipc, Notifications and every other
		// nested block with this instance, so mutating one of those on the copy also changes the
		// original. Only the Storage reference is replaced.
		var updatedConfiguration = (ServiceConfiguration)this.MemberwiseClone();
		// Assigning after the clone leaves the original's Storage reference unchanged; pass a
		// separate instance (for example from StorageConfiguration.Clone) if the original must
		// stay unaffected.
		updatedConfiguration.Storage = storage;
		return updatedConfiguration;
	}
}
