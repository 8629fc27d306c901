using System.Text;

namespace WeltaVio.Decoders.Heuristic.Internal;

/// <summary>
/// The result of locating an <c>NSString</c> payload inside an <c>streamtyped</c>
/// attributedBody. <see cref="CharCount"/>==-1 / <see cref="StringStart"/>==-1
/// means "not found" on that axis, and <see cref="MarkerFound"/> distinguishes
/// "no NSString marker at all" from "marker found but no payload could be placed".
/// </summary>
internal readonly record struct PayloadLocation(int CharCount, int StringStart, bool MarkerFound)
{
    /// <summary>
    /// A location is usable only when both coordinates are set. MarkerFound alone says nothing
    /// about the payload.
    /// </summary>
    internal bool Found => CharCount >= 0 && StringStart >= 0;

    /// <summary>No <c>NSString</c> marker present in the blob.</summary>
    internal static PayloadLocation MarkerMissing { get; } = new(-1, -1, false);

    /// <summary>Marker present but the payload length/layout could not be resolved.</summary>
    internal static PayloadLocation Unresolved { get; } = new(-1, -1, true);
}

/// <summary>
/// Locates the <c>NSString</c> payload inside a typedstream blob. Owns the marker
/// search plus the two length/layout candidate strategies and the canonical-layout
/// disambiguation.
/// </summary>
internal static class NsStringPayloadLocator
{
    /// <summary>
    /// Finds the best-effort <c>NSString</c> payload placement. Checked in method
    /// order: canonical-value resolution, then the two shape scans (A, then B).
    /// </summary>
    internal static PayloadLocation Locate(byte[] data)
    {
        // Only the first "NSString" occurrence is used.
        int markerEnd = FindNSStringMarkerEnd(data);
        if (markerEnd < 0)
        {
            return PayloadLocation.MarkerMissing;
        }

        // The shape scans try start offsets up to 24 bytes past the marker, stopping four bytes
        // before the end. For example, a marker ending at 10 in 100 bytes scans 10..33, while in
        // 20 bytes it scans 10..15.
        var limit = Math.Min(markerEnd + 24, data.Length - 4);

        // Try canonical-prefix strategy first: if a typedstream length is
        // followed by a plausible first string byte and an EOM marker where
        // expected, that decodes to the true payload without collateral damage
        // from reserved bytes inside emoji or strings containing 0x82-0x86.
        // Only falls back to the ambiguous scans below when the canonical
        // interpretation does not validate.
        if (TryResolveCanonicalPosition(data, markerEnd, out var canonCharCount, out var canonStringStart))
        {
            return new PayloadLocation(canonCharCount, canonStringStart, true);
        }

        if (TryScanLayoutA(data, markerEnd, limit, out var charA, out var stringStartA))
        {
            return new PayloadLocation(charA, stringStartA, true);
        }

        if (TryScanLayoutB(data, markerEnd, limit, out var charB, out var stringStartB))
        {
            return new PayloadLocation(charB, stringStartB, true);
        }

        return PayloadLocation.Unresolved;
    }

    private static int FindNSStringMarkerEnd(byte[] data)
    {
        ReadOnlySpan<byte> marker = "NSString"u8;
        var markerStart = data.AsSpan().IndexOf(marker);
        if (markerStart >= 0)
        {
            return markerStart + marker.Length;
        }

        return -1;
    }

    /// <summary>
    /// Rejects control bytes other than 0 and newline, and also rejects 128-193. Those are UTF-8
    /// continuation bytes or overlong leads, so they cannot start a character.
    /// </summary>
    internal static bool IsPlausibleStringLeader(byte first)
    {
        return first == 0                          // null high byte (UTF-16 BE)
               || first == '\n'                    // literal newline (multi-line SMS)
               || (first >= 32 && first < 128)      // ASCII printable
               || first >= 194;                     // multi-byte UTF-8 lead
    }

    /// <summary>
    /// Reads the length at the canonical offset (five bytes past the marker) and
    /// validates it against layout B (string directly after the length), then
    /// layout A (one prefix byte between length and string).
    /// </summary>
    private static bool TryResolveCanonicalPosition(byte[] data, int markerEnd, out int charCount, out int stringStart)
    {
        charCount = -1;
        stringStart = -1;

        // The canonical length sits five bytes past the marker end. For example, a marker ending
        // at 20 reads its length from 25.
        var lengthPos = markerEnd + 5;
        if (lengthPos >= data.Length)
        {
            return false;
        }

        var canonPos = lengthPos;
        var canonLen = TypedstreamLengthReader.Read(data, ref canonPos);
        // A zero length or a failed read (-1) rejects the canonical reading, which sends the
        // lookup to the shape scans.
        if (canonLen <= 0 || canonLen > 65536)
        {
            return false;
        }

        // Layout B is checked before A. When both validate, the string is taken to start right
        // after the length.
        if (TryResolveCanonicalLayoutB(data, canonPos, canonLen, out stringStart))
        {
            charCount = canonLen;
            return true;
        }

        if (TryResolveCanonicalLayoutA(data, canonPos, canonLen, out stringStart))
        {
            charCount = canonLen;
            return true;
        }

        return false;
    }

    private static bool TryResolveCanonicalLayoutB(ReadOnlySpan<byte> data, int canonPos, int canonLen, out int stringStart)
    {
        var start = canonPos;
        var end = start + canonLen;
        // 0x86 must sit exactly length bytes after the start. For example, length 5 read with the
        // cursor at 30 requires data[35] == 0x86.
        if (end < data.Length && data[end] == 0x86 && IsPlausibleStringLeader(data[start]))
        {
            stringStart = start;
            return true;
        }

        stringStart = -1;
        return false;
    }

    private static bool TryResolveCanonicalLayoutA(ReadOnlySpan<byte> data, int canonPos, int canonLen, out int stringStart)
    {
        if (canonPos + 1 >= data.Length)
        {
            stringStart = -1;
            return false;
        }

        var start = canonPos + 1;
        var end = start + canonLen;
        // The single prefix byte must be 32 or below, and 0x86 must sit exactly length bytes after
        // the byte that follows the prefix.
        if (end < data.Length && data[end] == 0x86 && data[canonPos] <= 32 && IsPlausibleStringLeader(data[start]))
        {
            stringStart = start;
            return true;
        }

        stringStart = -1;
        return false;
    }

    /// <summary>
    /// Layout A: a length, then a single prefix byte (≤ 32), then the string.
    /// </summary>
    private static bool TryScanLayoutA(byte[] data, int markerEnd, int limit, out int charCount, out int stringStart)
    {
        // Every offset in the window is tried as a length field. The first plausible match wins,
        // even if that offset is not a true length.
        for (var pos = markerEnd; pos < limit; pos++)
        {
            var cursor = pos;
            var length = TypedstreamLengthReader.Read(data, ref cursor);
            if (length > 0 && length <= 65536 && cursor < data.Length - 1 && data[cursor] <= 32)
            {
                var start = cursor + 1;
                // This layout does not check for an EOM byte; the payload only has to fit within
                // the data.
                if (start + length <= data.Length && IsPlausibleStringLeader(data[start]))
                {
                    charCount = length;
                    stringStart = start;
                    return true;
                }
            }
        }

        charCount = -1;
        stringStart = -1;
        return false;
    }

    /// <summary>
    /// Layout B: a length immediately followed by the string, which is followed by EOM (<c>0x86</c>).
    /// </summary>
    private static bool TryScanLayoutB(byte[] data, int markerEnd, int limit, out int charCount, out int stringStart)
    {
        for (var pos = markerEnd; pos < limit; pos++)
        {
            var cursor = pos;
            var length = TypedstreamLengthReader.Read(data, ref cursor);
            // Lengths below 3 never match in this scan, unlike layout A, which accepts any
            // positive length.
            if (length > 2 && length <= 65536 && cursor < data.Length)
            {
                var start = cursor;
                if (start + length < data.Length && data[start + length] == 0x86 && IsPlausibleStringLeader(data[start]))
                {
                    charCount = length;
                    stringStart = start;
                    return true;
                }
            }
        }

        charCount = -1;
        stringStart = -1;
        return false;
    }
}

/// <summary>
/// Reads typedstream variable-length integers (compact <c>&lt;128</c>, <c>0x81</c>,
/// <c>0x82</c> forms only). Advances <c>pos</c> past the encoded value.
/// </summary>
internal static class TypedstreamLengthReader
{
    /// <summary>
    /// Returns -1 on truncated or unsupported input. Even then, pos has already advanced past the
    /// bytes that were consumed.
    /// </summary>
    internal static int Read(byte[] data, ref int pos)
    {
        if (pos >= data.Length)
        {
            return -1;
        }

        var b = data[pos++];
        if (b < 0x80)
        {
            return b;
        }

        // 0x81 takes the next byte as the value, so 0x81 0xC8 reads 200.
        if (b == 0x81)
        {
            if (pos >= data.Length)
            {
                return -1;
            }

            return data[pos++];
        }

        if (b == 0x82)
        {
            if (pos + 1 >= data.Length)
            {
                return -1;
            }

            // 0x82 is followed by a big-endian 16-bit value, so 0x82 0x01 0x2C reads 300. The
            // largest value this reader can produce is 65535.
            var hi = data[pos++];
            var lo = data[pos++];
            return (hi << 8) | lo;
        }

        // 0x80 and 0x83-0xFF are not supported and yield -1.
        return -1;
    }
}

/// <summary>
/// Decodes the located <c>NSString</c> payload into text (UTF-8 default, UTF-16 BE
/// for payloads starting with a null high byte), scanning forward to the real EOM
/// terminator via a multi-byte-UTF-8-aware scanner.
/// </summary>
internal static class TypedstreamStringReader
{
    internal readonly record struct ReadResult(string? Text, string? FailureReason)
    {
        internal static ReadResult Success(string text) => new(text, null);

        internal static ReadResult Failure(string reason) => new(null, reason);
    }

    internal static ReadResult Read(byte[] data, int stringStart, int charCount)
    {
        // The byte count comes from the EOM scan, not from charCount. charCount only bounds the
        // UTF-16 check below.
        var actualRawCount = (stringStart < data.Length && data[stringStart] == 0x00
            ? ScanToUtf16Eom(data, stringStart)
            : ScanToTypedstreamEom(data, stringStart)) - stringStart;

        if (actualRawCount <= 0)
        {
            // TypedstreamTextDecoder matches the substring "empty string" to decide whether to log
            // this failure.
            return ReadResult.Failure(
                $"typedstream: empty string at pos {stringStart}");
        }

        // UTF-16 detection: a null first byte signals UTF-16 BE. The even-byte-zero
        // verification guards against payloads that happen to start with 0x00
        // but are not UTF-16.
        var text = data[stringStart] == 0x00 && actualRawCount >= 2
                       && AllEvenBytesZero(data.AsSpan(stringStart, Math.Min(actualRawCount, charCount * 2)))
            ? Encoding.BigEndianUnicode.GetString(data, stringStart, actualRawCount)
            : Encoding.UTF8.GetString(data, stringStart, actualRawCount);

        // Whitespace-only payloads are refused, but successful text is returned untrimmed.
        if (text.Trim().Length <= 0)
        {
            return ReadResult.Failure("typedstream: trim collapsed to empty");
        }

        return ReadResult.Success(text);
    }

    /// <summary>
    /// Scan forward in two-byte units for an EOM terminator (<c>0x86</c>) in a high-byte
    /// position. Falls back to the UTF-8 scan when a high byte is neither zero nor EOM.
    /// </summary>
    private static int ScanToUtf16Eom(byte[] data, int start)
    {
        for (var pos = start; pos < data.Length; pos += 2)
        {
            if (data[pos] == 0x86)
            {
                return pos;
            }

            if (data[pos] != 0x00)
            {
                return ScanToTypedstreamEom(data, start);
            }
        }

        return data.Length;
    }

    /// <summary>Whether every even-indexed byte in <paramref name="span"/> is zero (confirms UTF-16 BE).</summary>
    private static bool AllEvenBytesZero(ReadOnlySpan<byte> span)
    {
        // With an odd-length span, the final byte is never checked.
        for (var i = 0; i < span.Length - 1; i += 2)
        {
            if (span[i] != 0x00)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scan forward to the real EOM terminator (<c>0x86</c>), tracking UTF-8
    /// continuation state so that <c>0x86</c> bytes appearing as continuation
    /// bytes inside emoji, CJK, or other multi-byte characters are skipped
    /// rather than mistaken for the terminator. Returns the position of the
    /// terminator, or the length of the data when none is found.
    /// </summary>
    private static int ScanToTypedstreamEom(byte[] data, int start)
    {
        var pos = start;
        var continuationsRemaining = 0;

        for (; pos < data.Length; pos++)
        {
            var b = data[pos];

            // Continuation bytes are skipped by count without checking their bit pattern. For
            // example, after a 0xF0 lead the next three bytes are skipped whatever they are.
            if (continuationsRemaining > 0)
            {
                continuationsRemaining--;
                continue;
            }

            // Only a 0x86 in lead position ends the scan.
            if (b == 0x86)
            {
                return pos;
            }

            // Multi-byte UTF-8 starter: lead byte 194 and up implies N continuation bytes.
            if (b >= 0xF0)
            {
                continuationsRemaining = 3;
            }
            else if (b >= 0xE0)
            {
                continuationsRemaining = 2;
            }
            else if (b >= 0xC2)
            {
                continuationsRemaining = 1;
            }
        }

        // When no 0x86 is found, this returns data.Length, so the string runs to the end of the
        // blob.
        return pos;
    }
}
