using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Diagnostics;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Result of filtering the rotated service logs down to one device's story.
    /// <c>Truncated</c> is true when the byte/file/entry ceiling was hit before the whole window was
    /// scanned, so a capped history is not presented as complete.
    /// </summary>
    public readonly record struct DeviceLogResult(IReadOnlyList<DeviceLogEntry> Entries, bool Truncated);

    /// <summary>
    /// Reads a single provisioning session's story out of the existing rotated service logs by filtering
    /// on the stable <c>DeviceUdid=</c> correlation token. No second log pipeline, no new sidecar — this
    /// is a read over structure the app already emitted.
    /// </summary>
    public sealed class DeviceLogReader
    {
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff zzz";

        /// Matches the emitter's line shape:
        ///   2026-07-07 09:14:05.041 -07:00 [INF] [4] rest of line DeviceUdid=1234 extra
        /// Capturing the timestamp, the bracketed level, and everything after the thread-id bracket.
        private static readonly Regex LinePattern = new Regex(
            @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+\-]\d{2}:\d{2}) \[(?<level>[A-Z]{3})\] \[\d+\] (?<rest>.*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly string TokenKeyPrefix = " DeviceUdid=";

        private readonly LogDirectoryResolver _logDirectory;
        private readonly DiagnosticsConfiguration _options;
        private readonly ILogger<DeviceLogReader> _logger;

        public DeviceLogReader(LogDirectoryResolver logDirectory, DiagnosticsConfiguration options, ILogger<DeviceLogReader> logger)
        {
            _logDirectory = logDirectory;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Returns the per-device log view for one UDID, oldest first, with a hard cap. Bounded retro view —
        /// "what is the last device doing", not a live tail. Best-effort: an unreadable file or a missing log
        /// directory yields an empty (not-truncated) result, never a thrown exception out of the read path.
        /// </summary>
        public DeviceLogResult GetDeviceLog(string udid, DateTime? sinceUtc = default, int? maxLines = default)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                return new DeviceLogResult(Array.Empty<DeviceLogEntry>(), false);
            }

            int entryCap = ResolveEntryCap(maxLines);
            // The leading space in the prefix keeps a key such as "XDeviceUdid=" from matching.
            string prefix = TokenKeyPrefix + udid;
            string logDir = ResolveLogDirectory();

            if (logDir == null || !Directory.Exists(logDir))
            {
                return new DeviceLogResult(Array.Empty<DeviceLogEntry>(), false);
            }

            var sw = Stopwatch.StartNew();

            // Newest files first, so the per-read byte budget is spent on the part the operator cares about
            // (where the session is now) rather than the oldest log files in the retention window.
            List<string> rotatedSoFar = EnumerateLogFiles(logDir);
            // Files beyond the file cap are never read, so the result is already flagged as
            // partial.
            bool truncated = rotatedSoFar.Count > _options.DeviceLogMaxFiles;

            // The list is ordered newest first, so Take keeps the most recent files. The name says
            // "oldest first", but the sort below is what puts entries oldest first.
            List<string> filesOldestFirst = rotatedSoFar.Take(_options.DeviceLogMaxFiles).ToList();

            var entries = new List<DeviceLogEntry>();
            var bytesRead = new Box();

            foreach (string file in filesOldestFirst)
            {
                // The budget is shared across files. Once it is reached, no further file is
                // opened.
                if (bytesRead.Value >= _options.DeviceLogMaxBytes)
                {
                    truncated = true;
                    break;
                }

                // If a line's timestamp fails to parse, the file's last-write time stands in for
                // it.
                DateTime fileFallbackUtc = SafeLastWriteUtc(file);

                foreach (string line in ReadLinesSafely(file, bytesRead))
                {
                    DeviceLogEntry entry = TryParseDeviceLine(line, prefix, udid, fileFallbackUtc);

                    if (entry is null)
                    {
                        continue;
                    }

                    if (sinceUtc.HasValue && entry.TimestampUtc < sinceUtc.GetValueOrDefault())
                    {
                        continue;
                    }

                    entries.Add(entry);
                }

                // Only count it truncated if the byte budget was actually exhausted; a file boundary
                // pass-through isn't a truncation by itself.
                if (bytesRead.Value >= _options.DeviceLogMaxBytes)
                {
                    truncated = true;
                    break;
                }
            }

            // Sorting is required because the files are read newest first while lines within each
            // file run oldest first.
            entries.Sort((a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));

            if (entries.Count > entryCap)
            {
                // Keep the most recent entries once the cap is exceeded (recency wins for a bounded retro view).
                entries.RemoveRange(0, entries.Count - entryCap);
                truncated = true;
            }

            // This logs the total file count and the scanned count separately, so a capped read
            // can be spotted.
            _logger.LogInformation("[PERF-2716] GetDeviceLog: udid={Udid} files={Files} scanned={Scanned} bytes={Bytes} entries={Entries} elapsedMs={ElapsedMs}", udid, rotatedSoFar.Count, filesOldestFirst.Count, bytesRead.Value, entries.Count, sw.ElapsedMilliseconds);

            return new DeviceLogResult(entries, truncated);
        }

        private int ResolveEntryCap(int? maxLines)
        {
            // Values of zero or less in configuration would give a cap of zero, so the hard cap is
            // raised to at least 1.
            int hardCap = Math.Max(1, _options.DeviceLogMaxEntries);

            if (maxLines.HasValue)
            {
                int provided = maxLines.GetValueOrDefault();

                // A caller value of zero or less falls through to the configured default, the same
                // as no value.
                if (provided > 0)
                {
                    return Math.Min(provided, hardCap);
                }
            }

            // Example: a default of 500 with a hard cap of 200 resolves to 200.
            int fromConfig = _options.DeviceLogDefaultMaxEntries > 0
                ? _options.DeviceLogDefaultMaxEntries
                : hardCap;

            return Math.Min(fromConfig, hardCap);
        }

        private string ResolveLogDirectory() => _logDirectory.Resolve();

        private static List<string> EnumerateLogFiles(string logDirectory)
        {
            return Directory
                .EnumerateFiles(logDirectory, "service*.log", SearchOption.TopDirectoryOnly)
                .Where(IsServiceLogFile)
                .OrderByDescending(SafeLastWriteUtc)
                .ToList();
        }

        /// <summary>
        /// Matches only the live <c>service.log</c> head and its <c>service_*</c> archives, so other files that
        /// happen to match the <c>service*.log</c> glob are not read.
        /// </summary>
        private static bool IsServiceLogFile(string path)
        {
            string name = Path.GetFileName(path);
            return string.Equals(name, "service.log", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("service_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read-shares so the live head file isn't locked against Serilog's writer, and bounds the total bytes
        /// read against a runaway log. A file that can't be opened or read is skipped, not thrown, so one wedged
        /// archive can't fail an entire per-device read. A logged debug breadcrumb keeps the skip observable rather
        /// than silently indistinguishable from an empty/quiet log.
        /// </summary>
        private IEnumerable<string> ReadLinesSafely(string file, Box bytesRead)
        {
            // The open is in its own try because C# forbids yield inside a try that has a catch.
            StreamReader reader = null;
            bool skippedHead = false;

            try
            {
                reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                // A file larger than the remaining budget is read from its tail, so the newest lines are kept.
                long remaining = _options.DeviceLogMaxBytes - bytesRead.Value;
                if (reader.BaseStream.Length > remaining)
                {
                    reader.BaseStream.Seek(-remaining, SeekOrigin.End);
                    reader.ReadLine();
                    skippedHead = true;
                }
            }
            catch (IOException ex)
            {
                reader?.Dispose();
                _logger.LogDebug(ex, "Skipping unreadable device-log file {File}", Path.GetFileName(file));
                yield break;
            }
            catch (UnauthorizedAccessException ex)
            {
                reader?.Dispose();
                _logger.LogDebug(ex, "Skipping inaccessible device-log file {File}", Path.GetFileName(file));
                yield break;
            }

            using (reader)
            {
                // The budget is checked before each line, so the final line read can push the
                // total past the cap.
                while (bytesRead.Value < _options.DeviceLogMaxBytes)
                {
                    string line;

                    try
                    {
                        line = reader.ReadLine();
                    }
                    catch (IOException ex)
                    {
                        _logger.LogDebug(ex, "Truncating unreadable device-log file {File}", Path.GetFileName(file));
                        yield break;
                    }

                    if (line == null)
                    {
                        if (skippedHead)
                        {
                            bytesRead.Value = Math.Max(bytesRead.Value, _options.DeviceLogMaxBytes);
                        }

                        yield break;
                    }

                    // The count is an approximation: UTF-16 characters plus the platform newline,
                    // not the true bytes on disk.
                    bytesRead.Value += line.Length + Environment.NewLine.Length;
                    yield return line;
                }
            }
        }

        /// <summary>
        /// Returns the parsed entry when the line carries <c>DeviceUdid=&lt;udid&gt;</c>, otherwise null.
        /// The match keys on the exact <c>DeviceUdid=</c> token (with the value anchored), not a substring on
        /// the UDID alone, so a UDID appearing inside some other field can't false-positive.
        /// </summary>
        private static DeviceLogEntry TryParseDeviceLine(string line, string token, string udid, DateTime fallbackUtc)
        {
            int tokenIndex = line.IndexOf(token, StringComparison.Ordinal);

            if (tokenIndex < 0)
            {
                return null;
            }

            // The udid value must end right after the token (whitespace or end-of-line) so a longer key
            // gluing the value to more text can't match.
            int afterToken = tokenIndex + token.Length;

            // Example: with token " DeviceUdid=12", the line "DeviceUdid=1234" is rejected because
            // '3' follows the token.
            if (afterToken < line.Length && !char.IsWhiteSpace(line[afterToken]))
            {
                return null;
            }

            // The token check runs first, so the regex only runs on lines that mention this
            // device.
            Match m = LinePattern.Match(line);

            if (!m.Success)
            {
                return null;
            }

            DateTime timestampUtc = ParseTimestampUtc(m.Groups["ts"].Value, fallbackUtc);
            string messageWithoutToken = StripToken(m.Groups["rest"].Value, token);

            return new DeviceLogEntry
            {
                TimestampUtc = timestampUtc,
                Level = m.Groups["level"].Value,
                Message = messageWithoutToken,
                Udid = udid
            };
        }

        /// <summary>
        /// Removes the <c>DeviceUdid=&lt;udid&gt;</c> correlation token from the surfaced message (it's already the
        /// entry's <c>Udid</c> field) — everything from its first occurrence on. Keeps the operator-facing message clean.
        /// </summary>
        private static string StripToken(string rest, string token)
        {
            int index = rest.IndexOf(token, StringComparison.Ordinal);

            if (index < 0)
            {
                return rest.TrimEnd();
            }

            return rest.Substring(0, index).TrimEnd();
        }

        private static DateTime ParseTimestampUtc(string raw, DateTime fallbackUtc)
        {
            // The "zzz" offset in the text decides the instant. AssumeUniversal only applies when
            // there is no offset.
            if (!DateTimeOffset.TryParseExact(raw, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value))
            {
                return fallbackUtc;
            }

            return value.UtcDateTime;
        }

        private static DateTime SafeLastWriteUtc(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path);
            }
            catch (IOException)
            {
                return DateTime.MinValue;
            }
            catch (UnauthorizedAccessException)
            {
                return DateTime.MinValue;
            }
        }

        private sealed class Box
        {
            public long Value;
        }
    }
}
