/*
 * Builds a plain-text integrity report from a list of message rows: an aggregate header with
 * resolution counts and a ranked distribution of structural shape signatures, followed by one
 * detailed section per row. Every detail comes from static helpers that parse the row's
 * AttributedBody bytes. These helpers detect the container format from the leading bytes and
 * locate the first "NSString" marker. AnalyzeShape then decodes a class-chain byte and a length
 * prefix after the marker. It chooses Layout B when the end token sits exactly `length` bytes
 * after the prefix; otherwise it treats the next byte as a separator before the string. The report
 * and each section run this parsing independently, and no mutable state is shared between calls.
 */
using System.Globalization;
using System.Text;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.Forensics;

/// <summary>
/// Formats forensic integrity diagnostics as a human-readable plain-text bundle suitable for
/// GitHub issue attachment. Shape rollup uses <b>TSV1</b> structural signatures only — never
/// decoded message text, contact data, or conversation identifiers.
/// </summary>
public sealed class ForensicReportFormatter : IForensicReportFormatter
{
    /// <summary>
    /// Number of bytes shown in the per-message hex window, counted from the first byte after the
    /// marker.
    /// </summary>
    public const int PostMarkerWindowBytes = 64;
    /// <summary>
    /// Window length used instead when no marker is found, counted from the blob's first byte.
    /// </summary>
    public const int FallbackWindowBytes = 64;
    /// <summary>
    /// Up to this many bytes immediately before the marker are printed as PreMarkerTail.
    /// </summary>
    public const int PreMarkerTailBytes = 8;
    /// <summary>
    /// Count of hex characters kept from the SHA-256 digest, so 8 characters carry 32 bits of the
    /// hash.
    /// </summary>
    public const int HashPrefixLength = 8;
    /// <summary>
    /// Distinct shapes beyond this rank are not listed individually; their counts are summed into
    /// one "(other)" row.
    /// </summary>
    public const int ShapeRollupMaxRows = 10;

    /// <summary>
    /// Bytes skipped after the end of the marker before the class-chain byte is read.
    /// </summary>
    private const int PostMarkerHeaderBytes = 4;
    /// <summary>
    /// Confirms Layout B in AnalyzeShape and terminates the scan in ScanForEom.
    /// </summary>
    private const byte StreamEndToken = 0x86;

    /// <summary>
    /// The eight ASCII bytes of the marker, built once from a UTF-8 literal; its Length is used
    /// throughout as the marker width.
    /// </summary>
    private static readonly byte[] NsStringMarker = "NSString"u8.ToArray();

    /// <summary>
    /// Signatures are computed up front because the header's distribution needs all of them before
    /// any section is written. With zero rows the output is just the header plus one blank line.
    /// </summary>
    public string FormatReport(ForensicReportInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var shapesByRow = new string[input.Rows.Count];
        for (int i = 0; i < input.Rows.Count; i++)
        {
            shapesByRow[i] = ComputeShapeSignature(input.Rows[i].AttributedBody);
        }

        var sb = new StringBuilder();
        AppendAggregateHeader(sb, input, shapesByRow);

        if (input.Rows.Count == 0)
        {
            sb.AppendLine();
            return sb.ToString();
        }

        sb.AppendLine();
        for (int i = 0; i < input.Rows.Count; i++)
        {
            // Blank lines go only between sections, so the output ends directly after the last
            // section.
            if (i > 0)
            {
                sb.AppendLine();
            }

            AppendMessageSection(sb, input.Rows[i], i + 1);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Produces one section with no header; messageNumber is printed as given, so callers choose
    /// its numbering.
    /// </summary>
    public string FormatMessageSection(MessageIntegrityWithBody row, int messageNumber)
    {
        ArgumentNullException.ThrowIfNull(row);
        var sb = new StringBuilder();
        AppendMessageSection(sb, row, messageNumber);
        return sb.ToString();
    }

    // ==================== Aggregate Header ====================

    private static void AppendAggregateHeader(StringBuilder sb, ForensicReportInput input, string[] shapesByRow)
    {
        // Only the exact strings "unresolved" and "placeholder_only" are counted; any other
        // resolution value adds to neither total.
        int unresolved = 0;
        int placeholderOnly = 0;
        foreach (var r in input.Rows)
        {
            switch (r.Integrity.Resolution)
            {
                case "unresolved":
                    unresolved++;
                    break;
                case "placeholder_only":
                    placeholderOnly++;
                    break;
            }
        }

        // HashShort throws on null, so DeviceUdid must be set; a null ChatId instead means the
        // whole database is in scope.
        string dbHash = HashShort(input.DeviceUdid);
        string scopeLine = input.ChatId == null
            ? "all chats"
            : "single chat sha256:" + HashShort(input.ChatId);

        sb.AppendLine("WeltaVio Forensic Integrity Report");
        // The round-trip "o" format with invariant culture gives the same text on any machine
        // locale.
        sb.Append("Generated: ").AppendLine(input.GeneratedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        sb.Append("App version: ").Append(input.AppVersion).Append(
            "    Decoder: ").AppendLine(input.DecoderVersion);
        sb.Append("Database fingerprint: sha256:").AppendLine(dbHash);
        sb.Append("Scope: ").AppendLine(scopeLine);
        sb.Append("Total chats with failures: ").AppendLine(
            input.TotalChatsWithFailures.ToString(CultureInfo.InvariantCulture));
        sb.Append("Total unresolved: ").AppendLine(
            unresolved.ToString(CultureInfo.InvariantCulture));
        sb.Append("Total placeholder-only: ").AppendLine(
            placeholderOnly.ToString(CultureInfo.InvariantCulture));

        AppendShapeDistribution(sb, shapesByRow);
    }

    private static void AppendShapeDistribution(StringBuilder sb, string[] shapesByRow)
    {
        // Distribution is omitted entirely when there are no rows.
        if (shapesByRow.Length == 0)
        {
            return;
        }

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var shape in shapesByRow)
        {
            counts.TryGetValue(shape, out var c);
            counts[shape] = c + 1;
        }

        // Ordered by count descending, with ties broken by ordinal key order so the listing is
        // stable across runs.
        var sorted = counts
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();

        sb.AppendLine();
        sb.AppendLine("Shape distribution:");
        int emitted = 0;
        int otherSum = 0;
        foreach (var kv in sorted)
        {
            // Example: 12 distinct shapes print the top 10 rows, and the counts of the remaining 2
            // are added together under "(other)".
            if (emitted < ShapeRollupMaxRows)
            {
                // PadRight(40) aligns the arrows; keys longer than 40 characters are printed in
                // full rather than truncated.
                sb.Append("  ").Append(kv.Key.PadRight(40)).Append(" → ").AppendLine(
                    kv.Value.ToString(CultureInfo.InvariantCulture));
                emitted++;
            }
            else
            {
                otherSum += kv.Value;
            }
        }

        if (otherSum > 0)
        {
            sb.Append("  ").Append("(other)".PadRight(40)).Append(" → ").AppendLine(
                otherSum.ToString(CultureInfo.InvariantCulture));
        }
    }

    // ==================== Per-Message Section ====================

    private static void AppendMessageSection(StringBuilder sb, MessageIntegrityWithBody row, int messageNumber)
    {
        // blobSize reports 0 for a null body; the remaining fields handle null themselves and
        // print "unknown", "not found", "invalid" or an empty value.
        var blob = row.AttributedBody;
        string format = DetectFormat(blob);
        int marker = FindNsStringMarker(blob);
        int blobSize = blob?.Length ?? 0;
        var shape = AnalyzeShape(blob, marker);
        string sigForMessage = ComputeShapeSignature(blob);

        sb.Append("Message ").AppendLine(messageNumber.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("─────────────────────────────────────────────────────────────");
        sb.Append("MessageId            ").AppendLine(row.Integrity.MessageId);
        sb.Append("Date (UTC)           ").AppendLine(
            row.MessageDate.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        sb.Append("Direction            ").AppendLine(row.IsSent ? "Sent" : "Received");
        sb.Append("Resolution           ").AppendLine(row.Integrity.Resolution);
        sb.Append("Diagnostic note      ").AppendLine(row.Integrity.DiagnosticNotes ?? string.Empty);
        // The Bundle line is written only when the label lookup returns a non-empty string.
        string? bundleLabel = WeltaVio.Core.Rendering.BalloonBundleLabelMap.GetLabel(row.BalloonBundleId);
        if (!string.IsNullOrEmpty(bundleLabel))
        {
            sb.Append("Bundle               ").AppendLine(bundleLabel);
        }
        sb.Append("Format               ").AppendLine(format);
        sb.Append("ShapeSignature       ").AppendLine(sigForMessage);
        sb.Append("AttributedBody size  ").AppendLine(blobSize.ToString(CultureInfo.InvariantCulture));
        sb.Append("NSString marker      ").AppendLine(marker >= 0
            ? "offset " + marker.ToString(CultureInfo.InvariantCulture)
            : "not found");
        sb.Append("PreMarkerTail        ").AppendLine(BuildPreMarkerTail(blob, marker));
        sb.Append("LengthPrefix         ").AppendLine(FormatLengthPrefix(shape));
        sb.Append("SeparatorByte        ").AppendLine(FormatSeparatorByteValue(blob, shape));
        sb.Append("EomOffset            ").AppendLine(FormatEomOffset(blob, marker, shape));
        sb.Append("EncodingHint         ").AppendLine(DetectEncodingHint(blob, shape));
        // Prints "invalid" both for bad UTF-8 and whenever there is no string start, no end token,
        // or a zero-length span.
        sb.Append("Utf8Validity         ").AppendLine(CheckUtf8Validity(blob, shape) ? "valid" : "invalid");
        sb.Append("Post-marker window   ").AppendLine(BuildHexWindow(blob, marker, shape));
    }

    // ==================== Hash Support ====================

    public static string HashShort(string input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash)[..HashPrefixLength].ToLowerInvariant();
    }

    // ==================== Format Detection ====================

    static string DetectFormat(byte[]? blob)
    {
        if (blob == null || blob.Length < 2)
        {
            return "unknown";
        }
        if (blob[0] == 0x04 && blob[1] == 0x0b)
        {
            return "typedstream";
        }
        if (blob.Length >= 6 && blob[0] == 0x62 && blob[1] == 0x70 &&
            blob[2] == 0x6c && blob[3] == 0x69 && blob[4] == 0x73 && blob[5] == 0x74)
        {
            return "bplist";
        }
        return "unknown";
    }

    /// <summary>
    /// Returns the offset of the first occurrence only, or -1 for a null or too-short blob or no
    /// match.
    /// </summary>
    static int FindNsStringMarker(byte[]? blob)
    {
        if (blob == null || blob.Length < NsStringMarker.Length)
        {
            return -1;
        }
        return blob.AsSpan().IndexOf(NsStringMarker);
    }

    /// <summary>
    /// Offsets of -1 mean "not determined". LengthPrefixSize 0 means no length prefix was decoded.
    /// SeparatorOffset stays -1 in Layout B.
    /// </summary>
    private readonly record struct ShapeInfo(
        int ClassChainLen,
        int LengthPrefixOffset,
        int LengthPrefixSize,
        int LengthValue,
        int SeparatorOffset,
        int StringStartOffset,
        bool IsLayoutB)
    {
        public readonly static ShapeInfo Unknown = new ShapeInfo(-1, -1, 0, -1, -1, -1, false);

        /// <summary>
        /// Only a known string start counts as parsed; partial results still carry ClassChainLen
        /// and sometimes the prefix offset.
        /// </summary>
        public bool IsParsed => StringStartOffset >= 0;
    }

    /// <summary>
    /// Example: marker at 10 gives lengthOffsetStart 10+8+4=22, the class byte at 22, and the
    /// prefix at p=23. If byte 23 is 0x05, then length is 5 and q=24. If byte 29 is the end token,
    /// the layout is B with the string at 24; otherwise the separator is at 24 and the string
    /// starts at 25.
    /// </summary>
    static ShapeInfo AnalyzeShape(byte[]? blob, int markerOffset)
    {
        if (blob == null || markerOffset < 0)
        {
            return ShapeInfo.Unknown;
        }

        int lengthOffsetStart = markerOffset + NsStringMarker.Length + PostMarkerHeaderBytes;
        if (lengthOffsetStart >= blob.Length)
        {
            return ShapeInfo.Unknown;
        }

        int classLen = blob[lengthOffsetStart];
        int p = lengthOffsetStart + 1;
        // Early returns keep classLen so the signature can still report cc= for truncated bodies.
        if (p >= blob.Length)
        {
            return new ShapeInfo(classLen, -1, 0, -1, -1, -1, false);
        }

        byte first = blob[p];
        int totalLengthBytes;
        int length;
        if (first < 0x80)
        {
            length = first;
            totalLengthBytes = 1;
        }
        else if (first == 0x81)
        {
            if (p + 1 >= blob.Length)
            {
                return new ShapeInfo(classLen, p, 0, -1, -1, -1, false);
            }
            length = blob[p + 1];
            totalLengthBytes = 2;
        }
        else if (first == 0x82)
        {
            if (p + 2 >= blob.Length)
            {
                return new ShapeInfo(classLen, p, 0, -1, -1, -1, false);
            }
            // Big-endian: bytes 01 2C give length 300.
            length = (blob[p + 1] << 8) | blob[p + 2];
            totalLengthBytes = 3; // prefix + 2 value bytes
        }
        else
        {
            return new ShapeInfo(classLen, p, 0, -1, -1, -1, false);
        }

        int q = p + totalLengthBytes;
        bool isLayoutB = false;
        int eomCandidate = q + length;
        // Layout B requires a non-zero length and the end token exactly `length` bytes after q,
        // meaning the string begins right after the prefix with no separator.
        if (length > 0 && eomCandidate < blob.Length && blob[eomCandidate] == StreamEndToken)
        {
            isLayoutB = true;
        }

        int separatorOffset;
        int stringStart;
        if (isLayoutB)
        {
            separatorOffset = -1;
            stringStart = q;
        }
        else
        {
            // Layout A needs at least the separator byte. The string start may then equal
            // blob.Length, which the signature reports as "eof".
            if (q >= blob.Length)
            {
                return new ShapeInfo(classLen, p, totalLengthBytes, length, -1, -1, false);
            }
            separatorOffset = q;
            stringStart = q + 1;
        }

        return new ShapeInfo(classLen, p, totalLengthBytes, length, separatorOffset, stringStart, isLayoutB);
    }

    /// <summary>
    /// Rebuilds the prefix hex from the decoded value, e.g. size 3 with length 300 prints "82012C
    /// (len=300)".
    /// </summary>
    static string FormatLengthPrefix(ShapeInfo shape)
    {
        if (shape.LengthPrefixSize <= 0 || shape.LengthValue < 0)
        {
            return "unknown";
        }

        string prefixHex;
        switch (shape.LengthPrefixSize)
        {
            case 1:
                prefixHex = $"{shape.LengthValue:X2}";
                return $"{prefixHex} (len={shape.LengthValue})";
            case 2:
                prefixHex = $"81{shape.LengthValue:X2}";
                return $"{prefixHex} (len={shape.LengthValue})";
            case 3:
                prefixHex = $"82{shape.LengthValue:X4}";
                return $"{prefixHex} (len={shape.LengthValue})";
            default:
                return "unknown";
        }
    }

    static string FormatSeparatorByteValue(byte[]? blob, ShapeInfo shape)
    {
        if (shape.IsLayoutB)
        {
            return "n/a (Layout B)";
        }
        // Also guards the offset against the blob's bounds before indexing.
        if (blob == null || shape.SeparatorOffset < 0 || shape.SeparatorOffset >= blob.Length)
        {
            return "unknown";
        }
        return $"{blob[shape.SeparatorOffset]:X2}";
    }

    /// <summary>
    /// Reports the end token's position absolutely and relative to both the string start and the
    /// first byte after the marker. Example: marker 10, string start 25, token at 30 gives
    /// "absolute=30 (string+5, marker+12)".
    /// </summary>
    static string FormatEomOffset(byte[]? blob, int markerOffset, ShapeInfo shape)
    {
        if (blob == null || shape.StringStartOffset < 0)
        {
            return "unknown";
        }

        int eomPos = ScanForEom(blob, shape.StringStartOffset);
        if (eomPos < 0)
        {
            return "not found";
        }

        int rel = eomPos - shape.StringStartOffset;
        int relMarker = eomPos - (markerOffset + NsStringMarker.Length);
        return $"absolute={eomPos} (string+{rel}, marker+{relMarker})";
    }

    /// <summary>
    /// Skips 1 to 3 continuation bytes after each UTF-8 lead byte (0xC2 and above), so a token
    /// value inside a multi-byte character is not mistaken for the end; e.g. in C3 86 the 86 is
    /// skipped. Returns -1 if the data runs out first.
    /// </summary>
    static int ScanForEom(byte[] data, int start)
    {
        int k = start;
        int utf8Trail = 0;
        while (k < data.Length)
        {
            byte b = data[k];
            if (utf8Trail > 0)
            {
                utf8Trail--;
                k++;
                continue;
            }
            if (b == StreamEndToken)
            {
                return k;
            }
            if (b >= 0xF0)
            {
                utf8Trail = 3;
            }
            else if (b >= 0xE0)
            {
                utf8Trail = 2;
            }
            else if (b >= 0xC2)
            {
                utf8Trail = 1;
            }
            k++;
        }
        return -1;
    }

    /// <summary>
    /// Inspects up to twice the declared length, clipped at the blob end. The result is "utf16be"
    /// only when every even-indexed byte in that range is zero; e.g. 00 41 00 42 qualifies.
    /// </summary>
    static string DetectEncodingHint(byte[]? blob, ShapeInfo shape)
    {
        if (blob == null || shape.StringStartOffset < 0)
        {
            return "unknown";
        }
        if (shape.LengthValue <= 0)
        {
            return "ambiguous";
        }
        int start = shape.StringStartOffset;
        int len = Math.Min(shape.LengthValue * 2, blob.Length - start);
        if (len < 2)
        {
            return "ambiguous";
        }
        if (blob[start] != 0x00)
        {
            return "utf8";
        }
        for (int i = 0; i < len - 1; i += 2)
        {
            if (blob[start + i] != 0x00)
            {
                return "utf8";
            }
        }
        return "utf16be";
    }

    /// <summary>
    /// Validates exactly the bytes from the string start up to, but not including, the end token
    /// found by ScanForEom.
    /// </summary>
    static bool CheckUtf8Validity(byte[]? blob, ShapeInfo shape)
    {
        if (blob == null || shape.StringStartOffset < 0)
        {
            return false;
        }
        int eomPos = ScanForEom(blob, shape.StringStartOffset);
        if (eomPos < 0)
        {
            return false;
        }
        int len = eomPos - shape.StringStartOffset;
        if (len <= 0)
        {
            return false;
        }
        // throwOnInvalidBytes makes malformed sequences raise DecoderFallbackException instead of
        // being silently replaced, which is what turns decoding into a validity test.
        var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            _ = strictUtf8.GetString(blob, shape.StringStartOffset, len);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    // ==================== TSV1 Signature ====================

    static string ComputeShapeSignature(byte[]? blob)
    {
        string format = DetectFormat(blob);
        if (format == "bplist")
        {
            return "bplist";
        }
        if (format == "unknown" || blob == null)
        {
            return "unknown";
        }
        int marker = FindNsStringMarker(blob);
        if (marker < 0)
        {
            return "tsv1:no-marker";
        }
        var shape = AnalyzeShape(blob, marker);
        // A marker found but no string start yields cc plus "unparsed", or "cc=??" when even the
        // class byte was beyond the blob.
        if (!shape.IsParsed)
        {
            string cc = shape.ClassChainLen >= 0 ? $"cc={shape.ClassChainLen:X2}" : "cc=??";
            return $"tsv1:{cc},unparsed";
        }

        string firstByte;
        if (shape.StringStartOffset >= blob.Length)
        {
            firstByte = "eof";
        }
        else
        {
            byte sb = blob[shape.StringStartOffset];
            // Bytes 0x80–0xC1 and 0xF5–0xFF fall through to "bad"; note 0x7F is classed as ascii.
            if (sb >= 0xC2 && sb <= 0xDF) { firstByte = "utf8-2"; }
            else if (sb >= 0xE0 && sb <= 0xEF) { firstByte = "utf8-3"; }
            else if (sb >= 0xF0 && sb <= 0xF4) { firstByte = "utf8-4"; }
            else if (sb >= 0x20 && sb <= 0x7F) { firstByte = "ascii"; }
            else if (sb == 0x00) { firstByte = "nul"; }
            else if (sb < 0x20) { firstByte = "ctl"; }
            else { firstByte = "bad"; }
        }

        if (shape.IsLayoutB)
        {
            return $"tsv1:cc={shape.ClassChainLen:X2},lp={FormatLengthPrefixCompact(shape)},sep=-,fb={firstByte}";
        }

        string sepHex = shape.SeparatorOffset >= 0 && shape.SeparatorOffset < blob.Length
            ? blob[shape.SeparatorOffset].ToString("X2", CultureInfo.InvariantCulture)
            : "??";
        return $"tsv1:cc={shape.ClassChainLen:X2},lp={FormatLengthPrefixCompact(shape)},sep={sepHex},fb={firstByte}";
    }

    /// <summary>
    /// Same prefix encoding as FormatLengthPrefix without the "(len=…)" suffix, so equal prefixes
    /// group under one signature.
    /// </summary>
    static string FormatLengthPrefixCompact(ShapeInfo shape)
    {
        switch (shape.LengthPrefixSize)
        {
            case 1: return shape.LengthValue.ToString("X2", CultureInfo.InvariantCulture);
            case 2: return $"81{shape.LengthValue:X2}";
            case 3: return $"82{shape.LengthValue:X4}";
            default: return "??";
        }
    }

    // ==================== PreMarkerTail / Hex Window ====================

    static string BuildPreMarkerTail(byte[]? blob, int markerOffset)
    {
        if (blob == null || markerOffset <= 0)
        {
            return string.Empty;
        }
        int start = Math.Max(0, markerOffset - PreMarkerTailBytes);
        int len = markerOffset - start;
        if (len <= 0)
        {
            return string.Empty;
        }
        return Convert.ToHexString(blob.AsSpan(start, len));
    }

    /// <summary>
    /// Dumps up to 64 bytes as hex, starting after the marker or at the blob start. Printable ASCII
    /// bytes 0x21–0x7E at or past the string start are replaced with '?' so the message text is not
    /// shown; spaces, control bytes and non-ASCII bytes are kept.
    /// </summary>
    static string BuildHexWindow(byte[]? blob, int markerOffset, ShapeInfo shape)
    {
        if (blob == null || blob.Length == 0)
        {
            return string.Empty;
        }

        int windowStart;
        int windowLength;
        if (markerOffset >= 0)
        {
            windowStart = markerOffset + NsStringMarker.Length;
            // A marker ending exactly at the blob's end leaves zero bytes, so the window is empty.
            windowLength = Math.Min(PostMarkerWindowBytes, blob.Length - windowStart);
        }
        else
        {
            windowStart = 0;
            windowLength = Math.Min(FallbackWindowBytes, blob.Length);
        }

        if (windowLength <= 0)
        {
            return string.Empty;
        }

        int stringStart;
        // When the string start is unknown, redaction begins at the first byte of the window.
        if (markerOffset < 0 || !shape.IsParsed)
        {
            stringStart = windowStart;
        }
        else
        {
            stringStart = shape.StringStartOffset;
        }

        var outBytes = new byte[windowLength];
        for (int i = 0; i < windowLength; i++)
        {
            int absolute = windowStart + i;
            byte b = blob[absolute];
            bool redact = absolute >= stringStart && b >= 0x21 && b <= 0x7E;
            outBytes[i] = redact ? (byte)'?' : b;
        }
        return Convert.ToHexString(outBytes);
    }
}
