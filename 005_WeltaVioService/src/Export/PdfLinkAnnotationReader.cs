/*
 * Pulls link annotations off one page of a PDF by reading its bytes as Latin-1 text and matching
 * regular expressions, with no full PDF parser. ReadPage first maps each object number to its body
 * text. It then finds the page through the /Kids arrays of /Pages nodes, or else through page
 * objects in document order, and follows that page's /Annots references. Each link annotation that
 * has a /URI literal string and a four-number /Rect becomes a PdfLinkRect, placed in top-down
 * percentages of the page MediaBox. Bad input gives an empty list, never an exception.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltaVio.Service.Export;

public static partial class PdfLinkAnnotationReader
{
    /// <summary>
    /// Only objects with generation number 0 match, and group 1 captures the object number used as
    /// the index key.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+0\s+obj\b", RegexOptions.CultureInvariant)]
    private static partial Regex ObjectHeader { get; }

    [GeneratedRegex(@"/MediaBox\s*\[([^\]]*)\]", RegexOptions.CultureInvariant)]
    private static partial Regex MediaBox { get; }

    [GeneratedRegex(@"/Annots\s*\[([^\]]*)\]", RegexOptions.CultureInvariant)]
    private static partial Regex Annots { get; }

    [GeneratedRegex(@"/Kids\s*\[([^\]]*)\]", RegexOptions.CultureInvariant)]
    private static partial Regex Kids { get; }

    /// <summary>
    /// References must also have generation 0, so they resolve against the same keys IndexObjects
    /// stores.
    /// </summary>
    [GeneratedRegex(@"(\d+)\s+0\s+R", RegexOptions.CultureInvariant)]
    private static partial Regex IndirectReference { get; }

    [GeneratedRegex(@"/Rect\s*\[([^\]]*)\]", RegexOptions.CultureInvariant)]
    private static partial Regex Rect { get; }

    /// <summary>
    /// Matches only the opening of a literal string; a /URI given as a hex string is not matched.
    /// </summary>
    [GeneratedRegex(@"/URI\s*\(", RegexOptions.CultureInvariant)]
    private static partial Regex UriKey { get; }

    public static IReadOnlyList<PdfLinkRect> ReadPage(ReadOnlyMemory<byte> pdfBytes, int pageIndex)
    {
        if (pdfBytes.IsEmpty || pageIndex < 0)
            return [];

        try
        {
            // Latin-1 maps each byte to exactly one char, so binary stream content survives
            // decoding and string offsets equal byte offsets.
            var text = Encoding.Latin1.GetString(pdfBytes.Span);
            var objects = IndexObjects(text);
            var page = FindPage(text, objects, pageIndex);
            if (page is not { } found)
                return [];

            var (pageBody, mediaBox) = found;
            var annotsMatch = Annots.Match(pageBody);
            if (!annotsMatch.Success)
                return [];

            var links = new List<PdfLinkRect>();
            // References to objects missing from the index are skipped rather than failing the
            // page.
            foreach (Match annotRef in IndirectReference.Matches(annotsMatch.Groups[1].Value))
            {
                if (!objects.TryGetValue(annotRef.Groups[1].Value, out var annotBody))
                    continue;

                var link = TryReadLink(annotBody, mediaBox);
                if (link is not null)
                    links.Add(link);
            }

            return links;
        }
        catch (Exception)
        {
            // Any parsing failure on malformed input yields no links instead of surfacing to the
            // caller.
            return [];
        }
    }

    private static Dictionary<string, string> IndexObjects(string text)
    {
        var objects = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in ObjectHeader.Matches(text))
        {
            var bodyStart = match.Index + match.Length;
            // A body runs to the next "endobj"; a header with none after it is dropped.
            var bodyEnd = text.IndexOf("endobj", bodyStart, StringComparison.Ordinal);
            if (bodyEnd < 0)
                continue;

            // When two objects share a number, the later one in the text replaces the earlier.
            objects[match.Groups[1].Value] = text[bodyStart..bodyEnd];
        }

        return objects;
    }

    private static (string PageBody, double[] MediaBox)? FindPage(
        string text,
        IReadOnlyDictionary<string, string> objects,
        int pageIndex)
    {
        var pages = OrderedPageBodies(text, objects);
        if (pageIndex >= pages.Count)
            return null;

        var pageBody = pages[pageIndex];
        var mediaBoxMatch = MediaBox.Match(pageBody);
        if (!mediaBoxMatch.Success)
            return null;

        var box = ParseNumbers(mediaBoxMatch.Groups[1].Value);
        // A MediaBox that does not parse to exactly four numbers makes the page count as not
        // found.
        return box.Length == 4 ? (pageBody, box) : null;
    }

    private static List<string> OrderedPageBodies(string text, IReadOnlyDictionary<string, string> objects)
    {
        var ordered = new List<string>();

        foreach (var body in objects.Values)
        {
            if (!IsPagesNode(body))
                continue;

            var kidsMatch = Kids.Match(body);
            if (!kidsMatch.Success)
                continue;

            // Kids keep their array order; entries that are not leaf pages, such as nested /Pages
            // nodes, are skipped here and handled when that node is itself visited.
            foreach (Match kidRef in IndirectReference.Matches(kidsMatch.Groups[1].Value))
            {
                if (objects.TryGetValue(kidRef.Groups[1].Value, out var kidBody) && IsPageObject(kidBody))
                    ordered.Add(kidBody);
            }
        }

        if (ordered.Count > 0)
            return ordered;

        // Best-effort tree recovery: fall back to document order.
        var pages = new List<(int Offset, string Body)>();
        foreach (var body in objects.Values)
        {
            if (IsPageObject(body))
                pages.Add((text.IndexOf(body, StringComparison.Ordinal), body));
        }

        pages.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        return pages.Select(static p => p.Body).ToList();
    }

    private static bool IsPagesNode(string body) =>
        body.Contains("/Type", StringComparison.Ordinal)
        && body.Contains("/Pages", StringComparison.Ordinal);

    private static bool IsPageObject(string body)
    {
        // Each "/Type" is checked, so "/Type /Page" and "/Type/Page>>" count as a page, while
        // "/Type /Pages" does not, because 's' is a letter.
        for (var index = body.IndexOf("/Type", StringComparison.Ordinal);
             index >= 0;
             index = body.IndexOf("/Type", index + 1, StringComparison.Ordinal))
        {
            var rest = body.AsSpan(index + "/Type".Length).TrimStart();
            if (!rest.StartsWith("/Page"))
                continue;

            var after = rest[("/Page".Length)..];
            if (after.Length == 0 || !char.IsLetter(after[0]))
                return true;
        }

        return false;
    }

    private static PdfLinkRect? TryReadLink(string annotBody, double[] mediaBox)
    {
        // Both tokens may appear anywhere in the body; they are not checked as a key and value
        // pair.
        if (!annotBody.Contains("/Subtype", StringComparison.Ordinal)
            || !annotBody.Contains("/Link", StringComparison.Ordinal))
            return null;

        var uri = TryReadUri(annotBody);
        if (string.IsNullOrEmpty(uri))
            return null;

        var rectMatch = Rect.Match(annotBody);
        if (!rectMatch.Success)
            return null;

        var rect = ParseNumbers(rectMatch.Groups[1].Value);
        return rect.Length == 4 ? ToPercentRect(uri, rect, mediaBox) : null;
    }

    /// <summary>
    /// Reads a PDF literal string (<c>(...)</c>), honouring escapes and nested parens.
    /// Hex strings (<c>&lt;...&gt;</c>) are not decoded.
    /// </summary>
    private static string? TryReadUri(string annotBody)
    {
        var match = UriKey.Match(annotBody);
        if (!match.Success)
            return null;

        var builder = new StringBuilder();
        // Depth starts at 1 because UriKey already consumed the opening paren; "(a(b)c)" yields
        // "a(b)c", and a string with no closing paren yields null.
        var depth = 1;
        for (var index = match.Index + match.Length; index < annotBody.Length; index++)
        {
            var c = annotBody[index];
            if (c == '\\' && index + 1 < annotBody.Length)
            {
                // The escaped char is consumed with the backslash, so "\)" does not close the
                // string; digits after a backslash are kept as-is, not read as octal.
                builder.Append(Unescape(annotBody[++index]));
                continue;
            }

            if (c == '(')
                depth++;
            else if (c == ')' && --depth == 0)
                return builder.ToString();

            builder.Append(c);
        }

        return null;
    }

    private static char Unescape(char escaped) => escaped switch
    {
        'n' => '\n',
        'r' => '\r',
        't' => '\t',
        'b' => '\b',
        'f' => '\f',
        _ => escaped, // unknown escapes keep the literal character
    };

    /// <summary>
    /// Example: MediaBox [0 0 612 792] and Rect [72 700 172 720] give left 11.76, top 9.09, width
    /// 16.34 and height 2.53 percent.
    /// </summary>
    private static PdfLinkRect ToPercentRect(string uri, double[] rect, double[] mediaBox)
    {
        var left = Math.Min(rect[0], rect[2]);
        var right = Math.Max(rect[0], rect[2]);
        var bottom = Math.Min(rect[1], rect[3]);
        var top = Math.Max(rect[1], rect[3]);

        var mediaLeft = Math.Min(mediaBox[0], mediaBox[2]);
        var mediaBottom = Math.Min(mediaBox[1], mediaBox[3]);
        var width = Math.Abs(mediaBox[2] - mediaBox[0]);
        var height = Math.Abs(mediaBox[3] - mediaBox[1]);
        // A degenerate MediaBox still reports the link, just with a zero-size rectangle.
        if (width <= 0 || height <= 0)
            return new PdfLinkRect(uri, 0, 0, 0, 0);

        // Clamping to 0–100 trims rectangles that extend past the page edges.
        var percentLeft = Clamp((left - mediaLeft) / width * 100);
        var percentRight = Clamp((right - mediaLeft) / width * 100);
        // PDF y runs bottom-up; our coordinates run top-down.
        var percentTop = Clamp((mediaBottom + height - top) / height * 100);
        var percentBottom = Clamp((mediaBottom + height - bottom) / height * 100);

        return new PdfLinkRect(uri, percentLeft, percentTop, percentRight - percentLeft, percentBottom - percentTop);
    }

    private static double Clamp(double value) => Math.Clamp(value, 0, 100);

    private static double[] ParseNumbers(string raw)
    {
        // Tokens that fail to parse are dropped, so callers check the resulting length rather than
        // trusting the token count.
        var parts = raw.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var numbers = new List<double>(parts.Length);
        foreach (var part in parts)
        {
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                numbers.Add(value);
        }

        return numbers.ToArray();
    }
}
