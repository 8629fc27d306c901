using System;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Compiles rule patterns to <see cref="Regex"/> instances with shared options.
/// </summary>
internal static class RedactionRuleRegexFactory
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Builds a compiled regex for a rule, or <c>null</c> when the pattern is invalid.</summary>
    public static Regex? Build(string pattern, bool wholeWord, bool caseInsensitive, ILogger? logger = null)
    {
        try
        {
            var escaped = Regex.Escape(pattern);
            // The pattern is escaped, so rule text is matched literally; for example "a.b" does
            // not match "axb".
            var regexPattern = wholeWord ? $@"\b{escaped}\b" : escaped;
            var options = RegexOptions.Compiled;
            if (caseInsensitive)
                options |= RegexOptions.IgnoreCase;

            // The two-second timeout limits how long each match can run on a long message body.
            return new Regex(regexPattern, options, RegexTimeout);
        }
        catch (RegexParseException ex)
        {
            // Only the pattern length is logged, not the pattern text itself.
            logger?.LogWarning(ex, "Rule has invalid regex pattern (length={Length})", pattern.Length);
            return null;
        }
    }

    /// <summary>Checks whether a compiled rule regex matches the message body.</summary>
    public static bool MessageMatchesRule(Regex regex, AutoRedactScannableMessage message)
    {
        if (!string.IsNullOrEmpty(message.BodyText))
        {
            try
            {
                // A match that times out counts as no match, so the rule is not applied to that
                // message.
                if (regex.IsMatch(message.BodyText))
                    return true;
            }
            catch (RegexMatchTimeoutException)
            {
                // Treat as non-matching.
            }
        }

        return false;
    }
}
