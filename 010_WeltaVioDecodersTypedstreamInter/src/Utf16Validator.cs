namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Byte-level validation helpers for scanning candidate payload byte spans.
/// Pure static helpers only (no I/O, no state). Used by RunPayloadReader to
/// decide whether a candidate slice is a usable NSString payload.
/// </summary>
internal static class Utf16Validator
{
    /// <summary>End marker byte that closes an NSString payload.</summary>
    private const byte EomMarker = 0x86;

    /// <summary>
    /// Validates that the supplied byte span is well-formed UTF-16BE:
    /// surrogate pairs must be one high followed by one low. Returns false
    /// when the span is empty, has odd length, or contains orphan surrogates.
    /// </summary>
    /// <param name="span">Candidate UTF-16BE byte slice; length must be even and at least 2.</param>
    internal static bool IsValidUtf16BigEndian(ReadOnlySpan<byte> span)
    {
        // An odd length cannot hold whole code units, and an empty span is refused so zero-length
        // payloads never count as UTF-16.
        if (span.Length == 0 || span.Length % 2 != 0)
        {
            return false;
        }

        for (int i = 0; i < span.Length; i += 2)
        {
            ushort sample = (ushort)((span[i] << 8) | span[i + 1]);
            bool highSurrogate = sample is >= 0xD800 and <= 0xDBFF;
            if (highSurrogate)
            {
                // A high surrogate in the last code unit has no partner to pair with.
                if ((i + 2) >= span.Length)
                {
                    return false;
                }

                ushort lowSample = (ushort)((span[i + 2] << 8) | span[i + 3]);
                bool lowSurrogate = lowSample is >= 0xDC00 and <= 0xDFFF;
                if (!lowSurrogate)
                {
                    return false;
                }

                // Together with the loop step, this skips past the low surrogate that was just
                // checked.
                i += 2;
                continue;
            }

            // A low surrogate that does not follow a high surrogate is invalid.
            bool orphanLowSurrogate = sample is >= 0xDC00 and <= 0xDFFF;
            if (orphanLowSurrogate)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scans forward from <paramref name="from"/> until an end marker (0x86)
    /// is found, skipping UTF-8 continuation bytes after a multi-byte lead
    /// byte so a 0x86 byte inside a multi-byte sequence is not misread as the
    /// end marker. Returns -1 when no end marker was found within the bound.
    /// </summary>
    internal static int ScanForEom(TypedstreamReader reader, int from, int limit)
    {
        // This is a rough skip based on lead bytes only; continuation bytes are not checked to be
        // in 0x80 to 0xBF.
        int continuationBytesRemaining = 0;
        for (int cursor = from; cursor < limit; cursor++)
        {
            byte? sample = reader.PeekByteAt(cursor);
            if (sample is null)
            {
                // Hitting the end of the buffer before the limit counts as not found.
                break;
            }

            byte value = sample.Value;

            if (continuationBytesRemaining > 0)
            {
                continuationBytesRemaining--;
                continue;
            }

            // 0x86 is a UTF-8 continuation byte, so it is treated as the marker only at a
            // character boundary.
            if (value == EomMarker)
            {
                return cursor;
            }

            if (value >= 0xF0)
            {
                continuationBytesRemaining = 3;
            }
            else if (value >= 0xE0)
            {
                continuationBytesRemaining = 2;
            }
            else if (value >= 0xC2)
            {
                // Bytes from 0xC0 to 0xC1 and stray continuation bytes set no skip. They are left
                // for Utf8.IsValid to reject later.
                continuationBytesRemaining = 1;
            }
        }

        return -1;
    }
}
