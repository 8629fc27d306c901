using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Writes one component's log lines. Each message is prefixed with the component name, and a
/// line about a device carries the <c>DeviceUdid=</c> token the per-device log view filters on.
/// </summary>
public class LoggingHelper
{
    /// <summary>
    /// The log property the service's file template appends right after the message, hence the
    /// leading space in its value.
    /// </summary>
    private const string DeviceTokenProperty = "DeviceUdidToken";

    private readonly string _component;

    public LoggingHelper(ILogger logger, string component)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _component = component;
    }

    /// <summary>The underlying logger.</summary>
    public ILogger Logger { get; }

    public void LogTrace(string message, params object?[] args) => Write(null, null, LogLevel.Trace, message, args);

    public void LogDebug(string message, params object?[] args) => Write(null, null, LogLevel.Debug, message, args);

    public void LogInfo(string message, params object?[] args) => Write(null, null, LogLevel.Information, message, args);

    public void LogInformation(string message, params object?[] args) => Write(null, null, LogLevel.Information, message, args);

    public void LogWarning(string message, params object?[] args) => Write(null, null, LogLevel.Warning, message, args);

    public void LogError(string message, params object?[] args) => Write(null, null, LogLevel.Error, message, args);

    public void LogTrace(Device? device, string message, params object?[] args) => Write(device?.Udid, null, LogLevel.Trace, message, args);

    public void LogDebug(Device? device, string message, params object?[] args) => Write(device?.Udid, null, LogLevel.Debug, message, args);

    public void LogInfo(Device? device, string message, params object?[] args) => Write(device?.Udid, null, LogLevel.Information, message, args);

    public void LogWarning(Device? device, string message, params object?[] args) => Write(device?.Udid, null, LogLevel.Warning, message, args);

    public void LogError(Device? device, string message, params object?[] args) => Write(device?.Udid, null, LogLevel.Error, message, args);

    public void LogException(Exception exception, string message, params object?[] args) => Write(null, exception, LogLevel.Error, message, args);

    public void LogException(Exception exception, Device? device, string message, params object?[] args) => Write(device?.Udid, exception, LogLevel.Error, message, args);

    /// <summary>Logs about a device at a chosen level, with an optional exception.</summary>
    public void LogDevice(Device? device, Exception? exception, LogLevel level, string message, params object?[] args) => Write(device?.Udid, exception, level, message, args);

    /// <summary>Logs about a device known only by its UDID.</summary>
    public void LogDeviceUdid(string? udid, LogLevel level, string message, params object?[] args) => Write(udid, null, level, message, args);

    private void Write(string? udid, Exception? exception, LogLevel level, string message, object?[] args)
    {
        if (!Logger.IsEnabled(level))
            return;

        var text = $"[{_component}] {message}";
        // Device.Empty has a blank UDID, so its lines carry no token.
        if (string.IsNullOrEmpty(udid))
        {
            Logger.Log(level, exception, text, args);
            return;
        }

        using (Logger.BeginScope(new Dictionary<string, object> { [DeviceTokenProperty] = " DeviceUdid=" + udid }))
        {
            Logger.Log(level, exception, text, args);
        }
    }
}
