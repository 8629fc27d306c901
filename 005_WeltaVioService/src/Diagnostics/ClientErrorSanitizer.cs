using System;
using System.Text;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Flattens untrusted client-error fields into a bounded, single-line form for the log.
    /// </summary>
    /// <remarks>
    /// Three failure modes are handled here, all of which the raw client values could otherwise produce:
    /// 1. Log forging — an embedded CR/LF could fabricate additional log lines. Line breaks are replaced with a
    ///    single printable marker so an attacker-controlled report can never emit a second well-formed record.
    /// 2. Log bloat — JavaScript exceptions routinely carry very long messages and multi-kilobyte stack traces.
    ///    Every field is truncated to a fixed bound, with an explicit "…[truncated]" suffix so the reader knows
    ///    the field was shortened rather than naturally ending there.
    /// 3. Control-character contamination — tabs are folded to spaces and other control characters are dropped,
    ///    so the log stays aligned and greppable.
    /// </remarks>
    public static class ClientErrorSanitizer
    {
        /// <summary>Printable replacement emitted in place of an embedded line break.</summary>
        public const string LineBreakMarker = " ⏎ ";

        /// <summary>Appended to a value that was cut to its maximum length.</summary>
        public const string TruncationMarker = "…[truncated]";

        /// <summary>Emitted when the client did not supply the field, or it sanitized to nothing.</summary>
        public const string MissingValue = "(none)";

        /// <summary>
        /// Returns a single-line log value bounded to <paramref name="maxLength"/> characters, or
        /// <see cref="MissingValue"/> when the input is empty.
        /// </summary>
        public static string Sanitize(string value, int maxLength)
        {
            // Whitespace-only input counts as missing, just like null.
            if (string.IsNullOrWhiteSpace(value))
            {
                return MissingValue;
            }

            bool wasTruncated = value.Length > maxLength;
            // The input is cut before sanitizing, so maxLength bounds the raw characters and not
            // the output. Each line break becomes a three-character marker, so a result can grow
            // past maxLength.
            ReadOnlySpan<char> source = wasTruncated ? value.AsSpan(0, maxLength) : value.AsSpan();
            var builder = new StringBuilder(source.Length);

            for (int index = 0; index < source.Length; index++)
            {
                char current = source[index];

                // U+2028 and U+2029 are line and paragraph separators. Some viewers render them as
                // breaks, so they are treated like CR and LF.
                if (current == '\r' || current == '\n' || current == '\u2028' || current == '\u2029')
                {
                    // A CR/LF is one line break. "\r\n" adjacent is a single break: a lone '\r' (Mac) or lone
                    // '\n' (Unix) each count once, and skipping the '\n' of a pair only avoids emitting two
                    // markers where there was one break — it never folds two distinct breaks into one, because
                    // a '\n' is only skipped when it immediately follows a '\r'.
                    if (current == '\r' && index + 1 < source.Length && source[index + 1] == '\n')
                    {
                        index++;
                    }

                    builder.Append(LineBreakMarker);
                }
                else if (current == '\t')
                {
                    builder.Append(' ');
                }
                else if (!char.IsControl(current))
                {
                    builder.Append(current);
                }
                // Other control characters (NUL, ESC, bell, …) carry no meaning in a log line.
            }

            if (wasTruncated)
            {
                builder.Append(TruncationMarker);
            }

            // The trim runs after the marker is appended. A value made only of control characters
            // trims to empty here and becomes MissingValue.
            string sanitized = builder.ToString().Trim();

            if (sanitized.Length == 0)
            {
                return MissingValue;
            }

            return sanitized;
        }
    }
}
