using System.Text.RegularExpressions;
namespace WeltaVio.Core.Rendering;

/// <summary>
/// Given text and a base style, return the span sequence with every
/// HTTP/HTTPS URL split out into its own link-styled span. Non-URL runs inherit
/// the input style unchanged.
///
/// <para>Link spans use the base font family and size in the link color, are
/// always underlined, and carry the URL itself.</para>
/// </summary>
public static class UrlSpanSplitter
{
    // HTTP / HTTPS URL detection. Created once; Matches() is thread-safe.
    private static readonly Regex UrlRegex = new(@"https?://[^\s\]\[<>""']+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Trailing sentence-punctuation that Regex's greedy character class scoops up
    // but that isn't part of the URL. "See https://link.example/abc."
    // → strip the trailing "." before rendering so the span just covers the URL
    // itself.
    private static readonly char[] TrailingPunctuationToStrip = { '.', ',', ';', ':', '!', '?', ')', ']', '}', '"', '\'' };

    /// <summary>
    /// Default link color. Universal HTML-browser blue (#0066CC).
    /// Override via the <c>linkColor</c> parameter when needed.
    /// </summary>
    public const string DefaultLinkColor = "#0066CC";

    public static IReadOnlyList<StyledSpan> Split(
        string text,
        FontSpec baseFont,
        bool baseBold = false,
        bool baseItalic = false,
        bool baseStrikethrough = false,
        bool baseUnderline = false,
        string? linkColor = DefaultLinkColor)
    {
        ArgumentNullException.ThrowIfNull(text);

        var matches = UrlRegex.Matches(text);
        // With no URL the whole text, even an empty string, comes back as exactly one base-styled
        // span.
        if (matches.Count == 0)
            return [new StyledSpan(text, baseFont, baseBold, baseItalic, baseStrikethrough, baseUnderline)];

        // Each match adds at most one plain span plus one link span, and one tail span may follow:
        // 3 matches need at most 7 slots.
        var output = new List<StyledSpan>(matches.Count * 2 + 1);
        // Link spans keep the base family and size but swap in linkColor, which may be null.
        var linkFont = new FontSpec(baseFont.Family, baseFont.Size, linkColor);
        var cursor = 0;

        foreach (Match m in matches)
        {
            var url = m.Value;
            var stripped = 0;
            while (url.Length - stripped > 0 && Array.IndexOf(TrailingPunctuationToStrip, url[^(stripped + 1)]) >= 0)
                stripped++;
            var cleanUrl = stripped > 0 ? url[..^stripped] : url;
            var start = m.Index;
            // End uses the stripped length, so any stripped punctuation stays in the text and is
            // emitted with the following plain span, or the tail span.
            var end = m.Index + cleanUrl.Length;

            // Plain text only goes out when there is a gap, so two back-to-back URLs produce no
            // empty span between them.
            if (start > cursor)
                output.Add(new StyledSpan(text[cursor..start], baseFont,
                    baseBold, baseItalic, baseStrikethrough, baseUnderline));

            output.Add(new StyledSpan(cleanUrl, linkFont,
                baseBold, baseItalic, baseStrikethrough, Underline: true, cleanUrl));

            cursor = end;
        }

        if (cursor < text.Length)
            output.Add(new StyledSpan(text[cursor..], baseFont,
                baseBold, baseItalic, baseStrikethrough, baseUnderline));

        return output;
    }
}
