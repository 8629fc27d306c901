/*
 * Finds each occurrence of every stored auto-redact string in a batch of message snapshots. For
 * each row, the pattern is decrypted and compiled once into a literal regex. That regex runs over
 * each message's body text and, when present, its reply quote. One match per hit is appended to
 * the caller's list, grouped by row, then message, then source, in position order. The list is
 * never cleared, so repeated calls accumulate.
 */
using System.Text.RegularExpressions;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Pure scanning logic for Auto-Redact. Given a set of <see cref="AutoRedactStringRow"/> rows and a set of
/// <see cref="AutoRedactScannableMessage"/> snapshots, produces one <see cref="AutoRedactMatch"/> per match
/// (deterministic regex scan over escaped plaintext, optionally bounded by word boundaries).
/// </summary>
internal sealed class AutoRedactScanner
{
    public void ScanMessages(
        IReadOnlyList<AutoRedactStringRow> rows,
        IReadOnlyCollection<AutoRedactScannableMessage> messages,
        List<AutoRedactMatch> output,
        CancellationToken cancellationToken)
    {
        foreach (AutoRedactStringRow row in rows)
        {
            // Checked once per row, so a large message collection for one row is scanned to the
            // end before the next check.
            cancellationToken.ThrowIfCancellationRequested();
            string plaintext = AutoRedactEncryption.Decrypt(row.EncryptedPattern);
            Regex regex = BuildRegex(plaintext, row.WholeWord, row.CaseInsensitive);

            foreach (AutoRedactScannableMessage message in messages)
            {
                AddMatchesFromSource(regex, message.MessageId, message.BodyText, AutoRedactMatchSource.BodyText, row.StringId, output);
                if (!string.IsNullOrEmpty(message.ReplyQuoteText))
                {
                    // Reached only when the quote is non-empty, which is why the null-forgiving
                    // operator is used.
                    AddMatchesFromSource(regex, message.MessageId, message.ReplyQuoteText!, AutoRedactMatchSource.ReplyQuote, row.StringId, output);
                }
            }
        }
    }

    private static void AddMatchesFromSource(
        Regex regex,
        string messageId,
        string text,
        AutoRedactMatchSource source,
        string stringId,
        List<AutoRedactMatch> output)
    {
        // A null or empty source adds no matches.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        foreach (Match match in regex.Matches(text))
        {
            // Start is inclusive and End exclusive: "abc" found at index 4 gives Start 4, End 7.
            output.Add(new AutoRedactMatch(
                StringId: stringId,
                MessageId: messageId,
                Start: match.Index,
                End: match.Index + match.Length,
                Source: source));
        }
    }

    internal static Regex BuildRegex(string plaintext, bool wholeWord, bool caseInsensitive)
    {
        // Escaping makes the plaintext match literally: "a.b" matches "a.b" but not "axb".
        string escaped = Regex.Escape(plaintext);
        // \b needs a word/non-word change at each edge, so for "#tag" the leading \b requires a
        // word character right before "#", and " #tag" does not match.
        string pattern = wholeWord ? $"\\b{escaped}\\b" : escaped;

        // CultureInvariant keeps case-insensitive matching independent of the host's culture.
        RegexOptions options = RegexOptions.CultureInvariant;
        if (caseInsensitive)
        {
            options |= RegexOptions.IgnoreCase;
        }

        return new Regex(pattern, options);
    }
}
