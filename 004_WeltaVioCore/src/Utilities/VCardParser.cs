/*
 * Turns the text of a vCard contact into a VCardData record, returning null instead of throwing
 * when the input is blank, has no BEGIN:VCARD marker, yields no usable field, or any step throws.
 * Parse first joins folded continuation lines, then walks each logical line between BEGIN and END
 * markers, splits it into name, parameters and raw value, and dispatches on the upper-cased name.
 * Text values pass through quoted-printable decoding and backslash unescaping, then a formatter
 * for N, ORG or ADR; TEL and EMAIL collect every non-blank entry with a label; PHOTO is
 * base64-decoded under a size cap. If one text holds several cards, their properties merge into a
 * single result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Decoded contents of a RFC 6350 (or RFC 2426) <c>.vcf</c> contact payload.
/// </summary>
public sealed record VCardData(
    string? FullName,
    string? StructuredName,
    IReadOnlyList<VCardPhone> Phones,
    IReadOnlyList<VCardEmail> Emails,
    byte[]? Photo,
    string? Organization = null,
    string? PostalAddress = null);

/// <summary>Labeled phone number entry from a <c>TEL</c> property.</summary>
public sealed record VCardPhone(string Number, string? Label);

/// <summary>Labeled e-mail entry from an <c>EMAIL</c> property.</summary>
public sealed record VCardEmail(string Address, string? Label);

/// <summary>
/// Lightweight, dependency-free parser for <c>.vcf</c> payloads shared with WeltaVio
/// via iMessage. Handles RFC 6350 / RFC 2426 essentials: property folding, parameters,
/// quoted-printable, and <c>data:</c> URI / base64 photo blobs.
/// </summary>
public static class VCardParser
{
    /// <summary>
    /// Both markers are matched as case-insensitive prefixes of an unfolded line, so they toggle
    /// the in-card state even with trailing text after them.
    /// </summary>
    private const string BeginToken = "BEGIN:VCARD";
    private const string EndToken = "END:VCARD";
    private const string DataUriPrefix = "data:";
    private const string Base64Marker = ";base64,";
    /// <summary>
    /// A photo whose estimated or actual decoded size exceeds this limit is dropped (null), not
    /// truncated.
    /// </summary>
    private const int MaxPhotoBytes = 8 * 1024 * 1024; // 8 MiB cap on a single photo.

    /// <summary>
    /// Parses the raw text of a <c>.vcf</c> file. Returns <see langword="null"/> when the
    /// input does not look like a vCard body. Never throws on malformed input.
    /// </summary>
    public static VCardData? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Cheap rejection of non-vCard text before any splitting; the marker may appear anywhere
        // here, but the loop below only honours it at a line start.
        if (text.IndexOf(BeginToken, StringComparison.OrdinalIgnoreCase) < 0)
            return null;

        try
        {
            // Unfolding must come first so a value spread across physical lines (a long base64
            // photo, say) reaches SplitProperty as one line.
            var lines = UnfoldLines(text);
            string? fn = null;
            string? n = null;
            string? org = null;
            string? adr = null;
            var phones = new List<VCardPhone>();
            var emails = new List<VCardEmail>();
            byte[]? photo = null;

            // Lines before the first BEGIN and after an END are ignored; a second BEGIN reopens
            // the state, so later cards add phones and emails to the same lists.
            var inCard = false;
            foreach (var raw in lines)
            {
                if (raw.StartsWith(BeginToken, StringComparison.OrdinalIgnoreCase))
                {
                    inCard = true;
                    continue;
                }
                if (raw.StartsWith(EndToken, StringComparison.OrdinalIgnoreCase))
                {
                    inCard = false;
                    continue;
                }
                if (!inCard)
                    continue;

                var (name, parameters, value) = SplitProperty(raw);
                // Lines without a colon come back with an empty name and null value and are
                // skipped here.
                if (string.IsNullOrEmpty(name) || value is null)
                    continue;

                switch (name.ToUpperInvariant())
                {
                    // The guard keeps the first non-empty FN; if an earlier FN decoded to an empty
                    // string, a later one may still fill it.
                    case "FN" when string.IsNullOrEmpty(fn):
                        fn = DecodePropertyValue(value, parameters);
                        break;
                    // FormatStructuredName returns null when every component is blank, so a later
                    // N line can still supply the name.
                    case "N" when string.IsNullOrEmpty(n):
                        n = FormatStructuredName(DecodePropertyValue(value, parameters));
                        break;
                    case "TEL":
                    {
                        var number = DecodePropertyValue(value, parameters);
                        if (string.IsNullOrWhiteSpace(number))
                            break;
                        phones.Add(new VCardPhone(number.Trim(), ExtractTypeLabel(parameters)));
                        break;
                    }
                    case "EMAIL":
                    {
                        var address = DecodePropertyValue(value, parameters);
                        if (string.IsNullOrWhiteSpace(address))
                            break;
                        emails.Add(new VCardEmail(address.Trim(), ExtractTypeLabel(parameters)));
                        break;
                    }
                    case "PHOTO":
                        // A PHOTO that fails to decode leaves photo null, so the next PHOTO line
                        // gets a chance; the first successful one wins.
                        if (photo is null)
                            photo = DecodePhoto(value, parameters);
                        break;
                    case "ORG" when string.IsNullOrEmpty(org):
                        org = FormatOrgValue(DecodePropertyValue(value, parameters));
                        break;
                    case "ADR" when string.IsNullOrEmpty(adr):
                        adr = FormatAddressValue(DecodePropertyValue(value, parameters));
                        break;
                }
            }

            // A card with markers but no recognised content is treated the same as non-vCard
            // input.
            if (string.IsNullOrEmpty(fn)
                && string.IsNullOrEmpty(n)
                && string.IsNullOrEmpty(org)
                && string.IsNullOrEmpty(adr)
                && phones.Count == 0
                && emails.Count == 0
                && photo is null)
                return null;

            return new VCardData(fn, n, phones, emails, photo, org, adr);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Line folding (RFC 6350 §3.2): a CRLF followed by SP/HTAB is a
    // continuation of the previous logical line.
    // ------------------------------------------------------------------
    private static List<string> UnfoldLines(string text)
    {
        // With "\r\n" listed first, a CRLF pair counts as one break instead of a break plus an
        // empty line.
        var rawLines = text
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var output = new List<string>(rawLines.Length);
        var current = new StringBuilder();

        foreach (var line in rawLines)
        {
            // Exactly one leading space or tab is removed; e.g. "PHOTO;ENCODING=b:AB" followed by
            // " CD" yields "PHOTO;ENCODING=b:ABCD".
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                current.Append(line, 1, line.Length - 1);
                continue;
            }

            // Empty physical lines never reach the output, because an empty builder is not
            // flushed.
            if (current.Length > 0)
                output.Add(current.ToString());
            current.Clear();
            current.Append(line);
        }

        if (current.Length > 0)
            output.Add(current.ToString());

        return output;
    }

    /// <summary>
    /// Splits a content line into (property name, parameters dictionary, raw value text).
    /// Parameter keys are looked up case-insensitively.
    /// </summary>
    private static (string? Name, IReadOnlyDictionary<string, string> Parameters, string? Value) SplitProperty(string line)
    {
        // Only the first colon separates header from value, so colons inside the value (such as
        // "data:" URIs or times) stay intact.
        var colonIndex = line.IndexOf(':');
        if (colonIndex < 0)
            return (string.Empty, EmptyParams, null);

        var header = line[..colonIndex];
        var value = line[(colonIndex + 1)..];

        var segments = header.Split(';');
        if (segments.Length == 0)
            return (string.Empty, EmptyParams, null);

        var name = segments[0].Trim();
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < segments.Length; i++)
        {
            var assignment = segments[i];
            var eqIndex = assignment.IndexOf('=');
            // Requiring eqIndex > 0 means a segment starting with "=" is stored as a bare token,
            // not as a key with an empty name.
            if (eqIndex > 0)
            {
                var key = assignment[..eqIndex].Trim();
                var val = assignment[(eqIndex + 1)..].Trim();
                // A repeated key overwrites the earlier one, so "TYPE=HOME;TYPE=CELL" keeps only
                // "CELL".
                parameters[key] = val;
                continue;
            }

            // Bare token parameters (e.g. a standalone "WORK") — stored as themselves.
            if (!string.IsNullOrWhiteSpace(assignment))
                parameters[assignment.Trim()] = string.Empty;
        }

        return (name, parameters, value);
    }

    /// <summary>
    /// Applies property-level decoding (quoted-printable) and converts
    /// backslash escape sequences defined by vCard (<c>\,</c>, <c>\;</c>, <c>\\</c>, <c>\n</c>).
    /// </summary>
    private static string DecodePropertyValue(string raw, IReadOnlyDictionary<string, string> parameters)
    {
        // Quoted-printable decoding runs before unescaping so escapes produced by the decoded
        // bytes are also converted.
        var decoded = raw;

        if (parameters.TryGetValue("ENCODING", out var encoding)
            && string.Equals(encoding, "QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
        {
            decoded = DecodeQuotedPrintable(decoded);
        }

        return UnescapeVCardText(decoded);
    }

    private static string UnescapeVCardText(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A backslash followed by any other character, or one at the very end, falls through
            // and is kept literally along with that next character.
            if (c == '\\' && i + 1 < value.Length)
            {
                var next = value[i + 1];
                switch (next)
                {
                    case 'n':
                    case 'N':
                        builder.Append('\n');
                        i++;
                        continue;
                    case ',':
                    case ';':
                    case '\\':
                        builder.Append(next);
                        i++;
                        continue;
                }
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>Decodes =XX quoted-printable sequences to UTF-8.</summary>
    private static string DecodeQuotedPrintable(string value)
    {
        try
        {
            var builder = new StringBuilder(value.Length);
            var bytes = new List<byte>();

            // Consecutive =XX bytes are buffered and decoded together so multi-byte UTF-8
            // survives; e.g. "caf=C3=A9" buffers C3 and A9 and yields "café".
            var i = 0;
            while (i < value.Length)
            {
                var c = value[i];
                // Requires both hex digits to exist; a "=" not followed by two hex digits is
                // appended as a plain character.
                if (c == '=' && i + 2 < value.Length
                    && byte.TryParse(value.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                {
                    bytes.Add(b);
                    i += 3;
                    continue;
                }

                // Flush pending multi-byte sequence before appending plain characters.
                if (bytes.Count > 0)
                {
                    builder.Append(Encoding.UTF8.GetString([.. bytes]));
                    bytes.Clear();
                }

                builder.Append(c);
                i++;
            }

            if (bytes.Count > 0)
                builder.Append(Encoding.UTF8.GetString([.. bytes]));

            return builder.ToString();
        }
        catch
        {
            // On any failure the undecoded text is returned, so the caller still gets a value
            // rather than nothing.
            return value;
        }
    }

    /// <summary>
    /// <c>N:</c> is five semicolon-separated components (Family;Given;Middle;Prefix;Suffix).
    /// Produces a readable display name, e.g. "Prefix Given Middle Family Suffix".
    /// </summary>
    private static string? FormatStructuredName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Missing trailing components default to empty; e.g. "Doe;John;Q;Dr.;Jr." becomes "Dr.
        // John Q Doe Jr." and "Doe;John" becomes "John Doe".
        var parts = raw.Split(';');
        var family = parts.Length > 0 ? parts[0].Trim() : string.Empty;
        var given = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        var middle = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        var prefix = parts.Length > 3 ? parts[3].Trim() : string.Empty;
        var suffix = parts.Length > 4 ? parts[4].Trim() : string.Empty;

        var segments = new List<string>(5);
        if (!string.IsNullOrEmpty(prefix)) segments.Add(prefix);
        if (!string.IsNullOrEmpty(given)) segments.Add(given);
        if (!string.IsNullOrEmpty(middle)) segments.Add(middle);
        if (!string.IsNullOrEmpty(family)) segments.Add(family);
        if (!string.IsNullOrEmpty(suffix)) segments.Add(suffix);

        return segments.Count > 0 ? string.Join(' ', segments) : null;
    }

    /// <summary>
    /// <c>ORG</c> is semicolon-separated (first segment is the org name; remaining are sub-unit labels).
    /// </summary>
    private static string? FormatOrgValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Empty segments are dropped before joining; e.g. "Acme;Sales;;" becomes "Acme — Sales".
        var segments = raw.Split(';').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
        return segments.Count > 0 ? string.Join(" — ", segments) : null;
    }

    /// <summary>
    /// <c>ADR</c> is seven fields (post-office box, extension, street, locality,
    /// region, postal code, country). Produces a readable single-line address.
    /// </summary>
    private static string? FormatAddressValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Fields are read by position; e.g. ";;1 Main St;Springfield;IL;62701;USA" becomes "1 Main
        // St, Springfield IL 62701, USA", and a box "12" adds a leading "PO Box 12".
        var parts = raw.Split(';');
        var poBox = parts.Length > 0 ? parts[0].Trim() : string.Empty;
        var ext = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        var street = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        var locality = parts.Length > 3 ? parts[3].Trim() : string.Empty;
        var region = parts.Length > 4 ? parts[4].Trim() : string.Empty;
        var postal = parts.Length > 5 ? parts[5].Trim() : string.Empty;
        var country = parts.Length > 6 ? parts[6].Trim() : string.Empty;

        var streetLines = new List<string>(2);
        if (!string.IsNullOrEmpty(poBox)) streetLines.Add("PO Box " + poBox);
        if (!string.IsNullOrEmpty(ext)) streetLines.Add(ext);
        if (!string.IsNullOrEmpty(street)) streetLines.Add(street);
        var streetBlock = string.Join(", ", streetLines);

        var regionLine = string.Join(' ', new[] { locality, region, postal }
            .Where(s => !string.IsNullOrEmpty(s)));

        var segments = new List<string>(3);
        if (!string.IsNullOrEmpty(streetBlock)) segments.Add(streetBlock);
        if (!string.IsNullOrEmpty(regionLine)) segments.Add(regionLine);
        if (!string.IsNullOrEmpty(country)) segments.Add(country);

        return segments.Count > 0 ? string.Join(", ", segments) : null;
    }

    private static string? ExtractTypeLabel(IReadOnlyDictionary<string, string> parameters)
    {
        // A non-blank TYPE value is returned as written, so "WORK,VOICE" is not split.
        if (parameters.TryGetValue("TYPE", out var typeValue) && !string.IsNullOrWhiteSpace(typeValue))
            return typeValue;

        // Labels may also appear as bare parameter names (TEL;WORK).
        foreach (var pair in parameters)
        {
            // Keys that carry encoding, charset, value-type or preference information are not
            // treated as labels even when written bare.
            if (string.Equals(pair.Key, "ENCODING", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "CHARSET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "VALUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "PREF", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only bare tokens (empty value) qualify, so "X-FOO=bar" is never used as a label; the
            // first qualifying key met in enumeration is returned.
            if (string.IsNullOrEmpty(pair.Value))
                return pair.Key;
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Photo decoding: handles both the standard base64 parameter form
    // (;ENCODING=b / ;ENCODING=BASE64) and the
    // "data:<mime>;base64,<payload>" URI form.
    // ------------------------------------------------------------------
    private static byte[]? DecodePhoto(string raw, IReadOnlyDictionary<string, string> parameters)
    {
        try
        {
            // The data-URI form is tried first and does not consult the ENCODING parameter; it
            // requires the ";base64," marker and returns null otherwise.
            if (raw.StartsWith(DataUriPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var markerIndex = raw.IndexOf(Base64Marker, StringComparison.OrdinalIgnoreCase);
                if (markerIndex < 0)
                    return null;

                var payload = raw[(markerIndex + Base64Marker.Length)..]
                    .Replace("\r", string.Empty)
                    .Replace("\n", string.Empty)
                    .Trim();

                return DecodeBase64Capped(payload);
            }

            // Unlike the data-URI branch, this one also strips spaces from the payload before
            // decoding.
            if (parameters.TryGetValue("ENCODING", out var encoding)
                && (string.Equals(encoding, "b", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(encoding, "BASE64", StringComparison.OrdinalIgnoreCase)))
            {
                var payload = raw
                    .Replace("\r", string.Empty)
                    .Replace("\n", string.Empty)
                    .Replace(" ", string.Empty)
                    .Trim();

                return DecodeBase64Capped(payload);
            }

            // No encoding hint and no data URI: not a supported inline image.
            return null;
        }
        catch
        {
            // Decoding failures end as a null photo so the caller's first-success rule can try a
            // later PHOTO line.
            return null;
        }
    }

    /// <summary>Decodes base64, enforces a hard size cap, returns <see langword="null"/> on malformed input.</summary>
    private static byte[]? DecodeBase64Capped(string b64)
    {
        // Blank payloads return null without calling the decoder.
        if (string.IsNullOrWhiteSpace(b64))
            return null;

        // Rough pre-check before allocating; decoded size ≈ 3/4 of input length.
        var estimatedDecoded = b64.Length * 3L / 4;
        // The multiplication is done in long to avoid int overflow on huge strings; with an
        // 8,388,608-byte cap, inputs of 11,184,812 characters or more are rejected before
        // decoding.
        if (estimatedDecoded > MaxPhotoBytes)
            return null;

        try
        {
            var decoded = Convert.FromBase64String(b64);
            // Padding makes the estimate slightly high, so the exact decoded length is checked
            // again against the cap.
            return decoded.Length <= MaxPhotoBytes ? decoded : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Shared empty parameter set returned for lines without a colon; it is only exposed as
    /// read-only.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyParams =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
