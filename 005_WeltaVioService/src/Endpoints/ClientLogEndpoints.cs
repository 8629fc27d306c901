using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Api;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.Endpoints;

public static class ClientLogEndpoints
{
    // U+2028 LINE SEPARATOR and U+2029 PARAGRAPH SEPARATOR are masked together with control
    // characters, so untrusted payload text cannot start a new line in the service log.
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// One process-wide window shared by every caller.
    /// </summary>
    private static readonly ClientLogRateLimiter RateLimiter = new();

    public static WebApplication MapClientLogEndpoints(this WebApplication app)
    {
        app.MapPost("/api/web-diagnostics/client-log", IngestClientLog)
           .RequireAuthorization()
           .WithName("WebDiagnosticsClientLog");

        return app;
    }

    internal static Task<IResult> IngestClientLog(
        ClientLogRequest? request,
        ILogger<WebAppClientLogCategory> logger,
        CancellationToken cancellationToken)
    {
        // Returns Task.FromResult because the body has nothing to await; RunAsync still wraps it
        // for the shared handler logging.
        return HandlerInvoker.RunAsync((ILogger)logger, nameof(IngestClientLog), () =>
        {
            var message = Sanitize(request?.Message, 512);
            if (string.IsNullOrEmpty(message))
            {
                // Tolerated rather than rejected: a client path that can log mid-shutdown should
                // not surface a 400 for an empty line.
                return Task.FromResult(new ClientLogResponse { Success = true, Written = false });
            }

            var level = request?.Level ?? ClientLogLevel.Info;
            // Checked only after the message validity check: a request the endpoint would
            // discard anyway must not spend a caller's window.
            if (!RateLimiter.TryAdmit(level, out var droppedLastWindow))
            {
                // A flood is absorbed as a server-side drop rather than surfaced as an error.
                return Task.FromResult(new ClientLogResponse { Success = true, Written = false });
            }

            // The drop count for the past window is handed back only once, to the first line
            // admitted after the window rolls over, so it shows up in one warning.
            if (droppedLastWindow > 0)
            {
                logger.LogWarning(
                    "WebApp client log: {DroppedCount} line(s) were dropped by the ingest rate limit in the previous window",
                    droppedLastWindow);
            }

            var category = Sanitize(request?.Category, 64);
            var deviceUdid = Sanitize(request?.DeviceUdid, 128);

            // Category and device go in as structured values, not concatenated, so their text
            // never becomes part of the message template.
            logger.Log(
                ToLogLevel(level),
                "WebApp[{ClientCategory}] {ClientMessage} (device={ClientDeviceUdid})",
                string.IsNullOrEmpty(category) ? "unspecified" : category,
                message,
                string.IsNullOrEmpty(deviceUdid) ? "n/a" : deviceUdid);

            return Task.FromResult(new ClientLogResponse { Success = true, Written = true });
        }, cancellationToken);
    }

    /// <summary>
    /// Anything not matched, including Info, maps to Information.
    /// </summary>
    internal static LogLevel ToLogLevel(ClientLogLevel level) => level switch
    {
        ClientLogLevel.Debug => LogLevel.Debug,
        ClientLogLevel.Warn => LogLevel.Warning,
        ClientLogLevel.Error => LogLevel.Error,
        _ => LogLevel.Information
    };

    /// <summary>
    /// Trims first, then cuts to maxLength, then masks, so the mask never changes the length; null,
    /// empty or all-whitespace input comes back as an empty string.
    /// </summary>
    private static string Sanitize(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (trimmed.Length > maxLength)
        {
            // The cut counts UTF-16 units, so a surrogate pair at the boundary can be split,
            // leaving half a pair behind.
            trimmed = trimmed[..maxLength];
        }

        // Control characters and the two Unicode line terminators are replaced with spaces.
        var masked = string.Create(trimmed.Length, trimmed, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                // A mask, not a removal: "a\nb" becomes "a b", so the text keeps its length and
                // the words stay apart.
                span[i] = char.IsControl(c) || c == LineSeparator || c == ParagraphSeparator
                    ? ' '
                    : c;
            }
        });

        // A `DeviceUdid=` token in the payload is rewritten with a marker, so a genuine
        // `device=` field stays distinguishable from a client line that merely contained it.
        return masked.Replace(DeviceTokenMarker, DefusedDeviceTokenMarker, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string DeviceTokenMarker = "DeviceUdid=";
    private static readonly string DefusedDeviceTokenMarker = "DeviceUdid(client)=";
}
