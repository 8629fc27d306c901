/*
 * Holds a default minimum log level (Information) plus nullable levels named Microsoft and System.
 */
using Microsoft.Extensions.Logging;

namespace WeltaVio.Core.Models;

public class LogLevelConfiguration
{
	public LogLevel Default { get; set; } = LogLevel.Information;
	public LogLevel? Microsoft { get; set; }
	public LogLevel? System { get; set; }
}
