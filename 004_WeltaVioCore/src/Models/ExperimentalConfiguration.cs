namespace WeltaVio.Core.Models;

/// <summary>
/// Experimental feature flags. Default-off; opt-in is required.
/// </summary>
public class ExperimentalConfiguration
{
	/// <summary>
	/// Both flags default to false by the language default, which keeps every experimental feature
	/// opt-in.
	/// </summary>
	public bool NetworkBackupEnabled { get; set; }

	/// <summary>
	/// Web-only: surfaces advanced device info on the device card.
	/// </summary>
	public bool ShowDeviceDiagnostics { get; set; }
}
