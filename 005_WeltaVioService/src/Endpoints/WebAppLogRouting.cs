using System.Diagnostics.CodeAnalysis;
using Serilog.Events;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Classifies web-app client log entries (posted through the client log
/// endpoint) so they can be routed into a dedicated web-app log file, out of
/// the backend's shared stream. Identification rides the SourceContext log
/// property alone.
/// </summary>
public static class WebAppLogRouting
{
    /// <summary>
    /// The dedicated web-app log file name.
    /// </summary>
    public const string WebAppLogFileName = "app.log";

    /// <summary>
    /// SourceContext value stamped on web-app client entries: the fully-qualified
    /// name of <see cref="WebAppClientLogCategory"/> — the same value Serilog's
    /// ForContext(Type) produces, so the classifier stays in sync with the
    /// endpoint by construction rather than by spelling the name twice.
    /// </summary>
    public static readonly string WebAppClientLogSourceContext = typeof(WebAppClientLogCategory).FullName!;

    /// <summary>
    /// Whether a backend log event is a web-app client entry: it carries the
    /// web-app client SourceContext. A null event or one lacking the property
    /// is not a web-app client entry.
    /// </summary>
    public static bool IsWebAppClientLogEvent([NotNullWhen(true)] LogEvent? logEvent)
    {
        if (logEvent is null)
        {
            return false;
        }

        return logEvent.Properties.TryGetValue(SourceContextPropertyName, out var sourceContext)
               && sourceContext is ScalarValue { Value: string sourceContextName }
               && string.Equals(sourceContextName, WebAppClientLogSourceContext, StringComparison.Ordinal);
    }

    private const string SourceContextPropertyName = "SourceContext";
}
