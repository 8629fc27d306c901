using Serilog.Core;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// The Serilog level switches the logger was built with (main level, the Microsoft and System overrides,
/// the device library, and the repository/query-logger facade), shared so levels can change at run time.
/// </summary>
public sealed class LoggingLevelSwitches(
    LoggingLevelSwitch level,
    LoggingLevelSwitch microsoft,
    LoggingLevelSwitch system,
    LoggingLevelSwitch netimobiledevice,
    LoggingLevelSwitch? facade)
{
    public LoggingLevelSwitch Level { get; } = level;
    public LoggingLevelSwitch Microsoft { get; } = microsoft;
    public LoggingLevelSwitch System { get; } = system;
    public LoggingLevelSwitch Netimobiledevice { get; } = netimobiledevice;
    public LoggingLevelSwitch? Facade { get; } = facade;
}
