using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Applies configuration changes to the Serilog level switches while the service runs, with the same rules
/// Program.ConfigureSerilog used at start (Logging:LogLevel wins over MinimumLogLevel; diagnostic logging
/// raises the device library and the repository facade to Debug).
/// </summary>
public sealed class LogLevelManager(
    IConfigurationManager configurationManager,
    LoggingLevelSwitches switches,
    ILogger<LogLevelManager> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        configurationManager.ConfigurationChanged += OnConfigurationChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        configurationManager.ConfigurationChanged -= OnConfigurationChanged;
        return Task.CompletedTask;
    }

    private void OnConfigurationChanged(object? sender, ServiceConfiguration config) => Apply(config);

    internal void Apply(ServiceConfiguration config)
    {
        var level = Program.ToSerilogLevel(Program.ValidateLogLevel(config.Logging?.LogLevel?.Default ?? config.MinimumLogLevel));
        switches.Level.MinimumLevel = level;
        switches.Microsoft.MinimumLevel = Program.ToSerilogLevel(config.Logging?.LogLevel?.Microsoft ?? LogLevel.Warning);
        switches.System.MinimumLevel = Program.ToSerilogLevel(config.Logging?.LogLevel?.System ?? LogLevel.Warning);
        switches.Netimobiledevice.MinimumLevel = config.EnableDiagnosticLogging ? LogEventLevel.Debug : LogEventLevel.Warning;
        if (switches.Facade is { } facade)
            facade.MinimumLevel = config.EnableDiagnosticLogging ? LogEventLevel.Debug : level;
        logger.LogInformation("Log levels applied: {Level}, diagnostic logging {Diagnostic}", level, config.EnableDiagnosticLogging);
    }
}
