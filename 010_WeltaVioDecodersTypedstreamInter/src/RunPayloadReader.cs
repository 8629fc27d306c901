using System.Text;

namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Length-prefixed string reader for the NSString payload of an
/// attributed-string run.
/// </summary>
/// <remarks>
/// Real-world NSString streams may have padding between the length prefix
/// and the payload, and the payload may be UTF-8 or UTF-16BE. The reader
/// tries, in order: (1) exact-length UTF-8 followed by the end marker,
/// (2) a bounded UTF-8 scan for the end marker, (3) exact-length UTF-16BE
/// followed by the end marker, (4) UTF-16BE after a single padding byte,
/// with UTF-16 surrogate validation for the UTF-16BE cases.
/// </remarks>
internal sealed class RunPayloadReader
{
    /// <summary>
    /// End marker byte expected immediately after the last payload byte.
    /// </summary>
    private const byte EomMarker = 134;

    /// <summary>
    /// Reads a length-prefixed NSString payload (UTF-8 or UTF-16BE) from
    /// the reader. Returns the decoded text or a descriptive failure.
    /// </summary>
    /// <param name="reader">The typedstream reader positioned at the length prefix of an attributed-string run payload.</param>
    internal RunResult ReadRunPayload(TypedstreamReader reader)
    {
        // The prefix uses the marker-prefixed signed form, so a 0x84 or unknown marker throws here
        // instead of returning a failure result.
        long lengthLong = reader.ReadSignedIntegerLE();
        if (lengthLong < 0)
        {
            return new RunResult(Text: null, FailureReason: "negative length prefix");
        }

        // Capping at 65535 keeps length * 4 and length * 2 far below int overflow in the offset
        // arithmetic below.
        if (lengthLong > 65535)
        {
            return new RunResult(Text: null, FailureReason: $"length prefix exceeds NSString limit: {lengthLong}");
        }

        int length = (int)lengthLong;

        // Even a zero-length payload needs at least one byte left for the end marker.
        if (!reader.HasRemaining(1))
        {
            return new RunResult(Text: null, FailureReason: "truncated before string payload");
        }

        int contentStart = reader.Position;

        // Stays null when the buffer is too short to hold length bytes plus the marker, so the
        // first UTF-8 attempt is skipped.
        byte? endMarkerBeforePlane = null;
        if (reader.HasRemaining(length + 1))
        {
            endMarkerBeforePlane = reader.PeekByteAt(contentStart + length);
        }

        // Exact-length UTF-8 is tried first; the marker must sit right after the payload, and the
        // ReadByte that follows consumes it.
        if (endMarkerBeforePlane == EomMarker && TryDecodeUtf8(reader, length, out string useStrategy))
        {
            reader.ReadByte();
            return new RunResult(useStrategy, FailureReason: null);
        }

        // The scan bound allows up to four bytes per character, and at least 16 bytes of slack for
        // short lengths. Example: length 3 gives max(12, 19) = 19 bytes.
        int bounded = contentStart + Math.Max(length * 4, length + 16);
        int scanForEomEnd = Utf16Validator.ScanForEom(reader, contentStart, bounded);
        // A marker found at contentStart means an empty scan, so only a positive byte count is
        // tried as UTF-8.
        if (scanForEomEnd > contentStart)
        {
            int byteCountScan = scanForEomEnd - contentStart;
            if (TryDecodeUtf8(reader, byteCountScan, out string scanText))
            {
                reader.ReadByte();
                return new RunResult(scanText, FailureReason: null);
            }
        }

        // The length prefix counts UTF-16 code units here, so length 5 means 10 payload bytes.
        int utf16ByteCount = length * 2;
        // Zero length cannot be UTF-16, because the validator rejects empty spans.
        if (utf16ByteCount > 0)
        {
            if (reader.HasRemaining(utf16ByteCount + 1))
            {
                endMarkerBeforePlane = reader.PeekByteAt(contentStart + utf16ByteCount);
                if (endMarkerBeforePlane == EomMarker
                    && Utf16Validator.IsValidUtf16BigEndian(reader.PeekSpan(contentStart, utf16ByteCount)))
                {
                    string utf16Exact = ReadAndDecodeUtf16BigEndian(reader, utf16ByteCount);
                    reader.ReadByte();
                    return new RunResult(utf16Exact, FailureReason: null);
                }
            }

            // A leading byte of 32 or less is treated as a single padding byte before the UTF-16BE
            // payload.
            byte? pad = reader.PeekByteAt(contentStart);
            if (pad.HasValue && pad.Value <= 32 && reader.HasRemaining(1 + utf16ByteCount + 1))
            {
                endMarkerBeforePlane = reader.PeekByteAt((contentStart + 1) + utf16ByteCount);
                if (endMarkerBeforePlane == EomMarker
                    && Utf16Validator.IsValidUtf16BigEndian(reader.PeekSpan(contentStart + 1, utf16ByteCount)))
                {
                    // Consumes the padding byte so the cursor lands on the first UTF-16 code unit.
                    reader.ReadByte();
                    string utf16Pad = ReadAndDecodeUtf16BigEndian(reader, utf16ByteCount);
                    reader.ReadByte();
                    return new RunResult(utf16Pad, FailureReason: null);
                }
            }
        }

        // Every failing path leaves the cursor just past the length prefix, because nothing is
        // advanced before a decode succeeds.
        return new RunResult(
            Text: null,
            FailureReason: $"unknown nsstring encoding: length={length} did not match UTF-8 or UTF-16BE byte layout");
    }

    /// <summary>
    /// Attempts a UTF-8 decode of <paramref name="byteCount"/> bytes starting
    /// at the reader's current position. Returns false when the remaining
    /// buffer is too short or when the prefix is not valid UTF-8.
    /// </summary>
    private static bool TryDecodeUtf8(TypedstreamReader reader, int byteCount, out string text)
    {
        // Returns without moving the cursor, so the caller can still try another layout from the
        // same position.
        if (!reader.HasRemaining(byteCount))
        {
            text = string.Empty;
            return false;
        }

        // Validation runs before GetString because Encoding.UTF8 substitutes U+FFFD instead of
        // rejecting bad bytes.
        var span = reader.PeekSpan(reader.Position, byteCount);
        if (!System.Text.Unicode.Utf8.IsValid(span))
        {
            text = string.Empty;
            return false;
        }

        text = Encoding.UTF8.GetString(span);
        reader.Advance(byteCount);
        return true;
    }

    /// <summary>
    /// Decodes the UTF-16BE prefix of <paramref name="byteCount"/> bytes at
    /// the reader's current position and advances the reader.
    /// </summary>
    private static string ReadAndDecodeUtf16BigEndian(TypedstreamReader reader, int byteCount)
    {
        // The span is taken before Advance, which then bounds-checks the same byte count.
        var span = reader.PeekSpan(reader.Position, byteCount);
        reader.Advance(byteCount);
        return Encoding.BigEndianUnicode.GetString(span);
    }
}
