namespace WeltaVio.Core.Models;

/// <summary>
/// Per-category log level configuration
/// </summary>
public class LoggingConfiguration
{
	/// <summary>
	/// Minimum severities per logging source.
	/// </summary>
	public LogLevelConfiguration? LogLevel { get; set; }
}
