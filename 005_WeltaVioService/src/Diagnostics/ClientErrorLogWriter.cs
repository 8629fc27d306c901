using System;
using System.Globalization;
using WeltaVio.Core.IPC.Messages.Requests;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Writes WebApp unhandled-exception reports through the service's ILogger (Serilog) surface,
    /// as one sanitized, bounded single-line record.
    /// </summary>
    public sealed class ClientErrorLogWriter : IClientErrorLogWriter
    {
        // ── Size bounds ───────────────────────────────────────────────────────────────

        /// <summary>Bound on the exception type name.</summary>
        public const int MaxTypeLength = 256;

        /// <summary>Bound on the exception message — JavaScript throws can be unreasonably long.</summary>
        public const int MaxMessageLength = 2048;

        /// <summary>Bound on the stack trace — the deepest part, and the biggest log-bloat risk.</summary>
        public const int MaxStackTraceLength = 8192;

        /// <summary>Bound on the source/context field (a short key such as "Navigation" or "window.onerror").</summary>
        public const int MaxSourceLength = 128;

        /// <summary>Bound on the entire composed record, independent of the per-field bounds.</summary>
        public const int MaxRecordLength = 12288;

        private readonly LogDirectoryResolver _logDirectory;
        private readonly ILogger<ClientErrorLogWriter> _logger;

        public ClientErrorLogWriter(LogDirectoryResolver logDirectory, ILogger<ClientErrorLogWriter> logger)
        {
            _logDirectory = logDirectory;
            _logger = logger;
        }

        /// <summary>
        /// Returns the composed record whether or not the logger accepted it, so the caller can
        /// still use it when the sink throws.
        /// </summary>
        public string Write(ReportClientErrorRequest report)
        {
            string record = BuildRecord(report);

            try
            {
                _logger.LogError("WebApp unhandled exception | {ClientErrorRecord}", record);
            }
            catch (Exception ex)
            {
                TryLogSinkFailure(ex);
            }

            return record;
        }

        /// <summary>Sanitizes and bounds every field of the report, then composes one single-line record.</summary>
        private string BuildRecord(ReportClientErrorRequest report)
        {
            string exceptionType = ClientErrorSanitizer.Sanitize(report.ExceptionType, MaxTypeLength);
            string message = ClientErrorSanitizer.Sanitize(report.Message, MaxMessageLength);
            string stackTrace = ClientErrorSanitizer.Sanitize(report.StackTrace, MaxStackTraceLength);
            string source = ClientErrorSanitizer.Sanitize(report.Source, MaxSourceLength);
            string capturedAt = FormatClientTimestamp(report.ClientTimestampUtc);

            string record = $"Source={source} Type={exceptionType} ClientTimeUtc={capturedAt} Message={message} Stack={stackTrace}";

            // Field bounds alone can still sum past this cap: 256 + 2048 + 8192 + 128, plus
            // markers and labels. The cut can also land inside the last field. The marker makes
            // the result up to twelve characters longer than the cap.
            if (record.Length > MaxRecordLength)
            {
                record = record.Substring(0, MaxRecordLength) + ClientErrorSanitizer.TruncationMarker;
            }

            return record;
        }

        private static string FormatClientTimestamp(DateTime? clientTimestampUtc)
        {
            // A missing client time is shown as the same placeholder as an empty field, so the
            // record keeps one fixed shape.
            if (!clientTimestampUtc.HasValue)
            {
                return ClientErrorSanitizer.MissingValue;
            }

            DateTime timestamp = clientTimestampUtc.GetValueOrDefault();
            // The time is converted to UTC first. A Local or Unspecified value is shifted by the
            // machine's offset before the "Z" suffix is written.
            return timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        private void TryLogSinkFailure(Exception ex)
        {
            // The failure path must never throw itself.
            try
            {
                // The log directory is only context for the message. Resolve can throw on a null
                // configuration, and the surrounding catch absorbs that too.
                _logger.LogDebug(ex, "Failed to write a WebApp client-error report to the log directory {LogDirectory}", _logDirectory.Resolve() ?? "(unresolved)");
            }
            catch (Exception)
            {
            }
        }
    }
}
