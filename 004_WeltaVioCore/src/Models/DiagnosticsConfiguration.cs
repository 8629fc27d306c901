using Microsoft.Extensions.Logging;

namespace WeltaVio.Core.Models;

/// <summary>
/// Diagnostic logging configuration
/// </summary>
public class DiagnosticsConfiguration
{
	/// <summary>
	/// Maximum number of rotated per-device diagnostic log files retained.
	/// </summary>
	public int DeviceLogMaxFiles { get; set; } = 10;

	/// <summary>
	/// Total byte budget across all diagnostic log files. Default 32 MB.
	/// </summary>
	public long DeviceLogMaxBytes { get; set; } = 32L * 1024 * 1024;

	/// <summary>
	/// Default entry cap when no explicit cap is requested.
	/// </summary>
	public int DeviceLogDefaultMaxEntries { get; set; } = 2000;

	/// <summary>
	/// Hard ceiling on the effective entry cap regardless of caller-supplied or default values.
	/// </summary>
	public int DeviceLogMaxEntries { get; set; } = 10000;
}
