using Microsoft.Extensions.Logging;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Base class of the logging services: the <see cref="LoggingHelper"/> methods for one named
/// component.
/// </summary>
public abstract class ComponentBase
{
    private readonly LoggingHelper _log;

    protected ComponentBase(ILogger logger, string component)
    {
        _log = new LoggingHelper(logger, component);
    }

    protected ILogger Logger => _log.Logger;

    protected void LogTrace(string message, params object?[] args) => _log.LogTrace(message, args);

    protected void LogDebug(string message, params object?[] args) => _log.LogDebug(message, args);

    protected void LogInfo(string message, params object?[] args) => _log.LogInfo(message, args);

    protected void LogWarning(string message, params object?[] args) => _log.LogWarning(message, args);

    protected void LogError(string message, params object?[] args) => _log.LogError(message, args);

    protected void LogTrace(Device? device, string message, params object?[] args) => _log.LogTrace(device, message, args);

    protected void LogDebug(Device? device, string message, params object?[] args) => _log.LogDebug(device, message, args);

    protected void LogInfo(Device? device, string message, params object?[] args) => _log.LogInfo(device, message, args);

    protected void LogWarning(Device? device, string message, params object?[] args) => _log.LogWarning(device, message, args);

    protected void LogError(Device? device, string message, params object?[] args) => _log.LogError(device, message, args);

    protected void LogException(Exception exception, string message, params object?[] args) => _log.LogException(exception, message, args);

    protected void LogException(Exception exception, Device? device, string message, params object?[] args) => _log.LogException(exception, device, message, args);

    protected void LogDeviceUdid(string? udid, LogLevel level, string message, params object?[] args) => _log.LogDeviceUdid(udid, level, message, args);
}
