// Stand-in for the Serilog.Sinks.EventLog package (not served here): the one WriteTo.EventLog overload
// WeltaVio's Program.cs calls, writing each event through System.Diagnostics.EventLog. The Windows event
// log exists on Windows only; Program.cs calls this only there.
using System.Diagnostics;
using System.Runtime.Versioning;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Serilog;

public static class LoggerConfigurationEventLogExtensions
{
    /// <summary>
    /// Writes events at or above <paramref name="restrictedToMinimumLevel"/> to the Application log under
    /// <paramref name="source"/>, rendered with <paramref name="outputTemplate"/>. With
    /// <paramref name="manageEventSource"/> the source is registered when missing (that needs elevation).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static LoggerConfiguration EventLog(
        this LoggerSinkConfiguration sinkConfiguration,
        string source,
        bool manageEventSource = false,
        string outputTemplate = "{Message}{NewLine}{Exception}",
        LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
    {
        ArgumentNullException.ThrowIfNull(sinkConfiguration);
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
            System.Diagnostics.EventLog.CreateEventSource(source, "Application");
        return sinkConfiguration.Sink(new EventLogSink(source, new MessageTemplateTextFormatter(outputTemplate)), restrictedToMinimumLevel);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class EventLogSink(string source, MessageTemplateTextFormatter formatter) : ILogEventSink
{
    /// <summary>The event log refuses messages longer than 31,839 characters.</summary>
    private const int MaxMessageLength = 31839;

    public void Emit(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        formatter.Format(logEvent, writer);
        var message = writer.ToString();
        if (message.Length > MaxMessageLength)
            message = message[..MaxMessageLength];

        var type = logEvent.Level switch
        {
            LogEventLevel.Fatal or LogEventLevel.Error => EventLogEntryType.Error,
            LogEventLevel.Warning => EventLogEntryType.Warning,
            _ => EventLogEntryType.Information,
        };
        System.Diagnostics.EventLog.WriteEntry(source, message, type);
    }
}
