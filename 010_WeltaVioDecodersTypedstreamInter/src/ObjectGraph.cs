/*
 * Pulls the plain text out of a typedstream attributed-string archive. It checks the magic header,
 * walks the class chains with ClassChainWalker, then reads the first run payload and any further
 * back-referenced runs, and joins and trims them. The byte prefix before the first payload is
 * cached in one shared static entry, so a later input that starts with the same bytes skips the
 * header and chain checks. Except for a null argument, every failure comes back as a Failure
 * result rather than as an exception.
 */
using System.Text;

namespace WeltaVio.Decoders.Typedstream.Internal;

internal static class ObjectGraph
{
    private static readonly byte[] MagicPrefix = [4, 11];
    private static readonly byte[] MagicLabel = "streamtyped"u8.ToArray();

    private const byte BackRefMarker = 0x92;
    private const byte NewClassMarker = 0x84;
    private const byte EndOfClassChainMarker = 0x85;

    /// <summary>
    /// Holds only the latest prefix; each cache miss that passes validation replaces it.
    /// </summary>
    private static CacheEntry? _cache;

    private static readonly RunPayloadReader _runPayloadReader = new();
    private static readonly ClassChainWalker _classChainWalker = new(_runPayloadReader);

    internal readonly record struct ExtractResult(string? Text, string? FailureReason)
    {
        internal static ExtractResult Success(string text) => new(text, null);
        internal static ExtractResult Failure(string reason) => new(null, reason);
    }

    internal static ExtractResult Extract(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        try
        {
            var reader = new TypedstreamReader(data);

            // Volatile read and write let concurrent callers see a complete CacheEntry. A stale
            // entry only causes a miss and a full parse.
            var cached = Volatile.Read(ref _cache);
            // A hit requires the input to begin with exactly the cached bytes. The reader then
            // sits where the first run payload starts, just as after a full walk.
            if (cached is not null
                && data.Length >= cached.Length
                && data.AsSpan(0, cached.Length).SequenceEqual(cached.Prefix))
            {
                reader.Advance(cached.Length);
            }
            else
            {
                var headerFailure = SkipHeader(reader);
                if (headerFailure is not null)
                    return ExtractResult.Failure(headerFailure);

                var chainFailure = _classChainWalker.WalkAttributedStringClassChain(reader);
                if (chainFailure is not null)
                    return ExtractResult.Failure(chainFailure);

                // Position here counts the header, both class chains and the typed-values header,
                // so the cached prefix ends right before the payload.
                var length = reader.Position;
                var prefix = data[..length];
                Volatile.Write(ref _cache, new CacheEntry(prefix, length));
            }

            var segments = new List<string>(2);
            var firstRun = _runPayloadReader.ReadRunPayload(reader);
            if (firstRun.FailureReason is not null)
                return ExtractResult.Failure(firstRun.FailureReason);
            segments.Add(firstRun.Text!);

            // Each further run starts with 0x92. The loop stops at the end of the input or at the
            // first other byte, and any bytes after that are left unread.
            while (reader.HasRemaining(1) && reader.PeekByte() == BackRefMarker)
            {
                var subsequent = _classChainWalker.ReadSubsequentRun(reader);
                if (subsequent.FailureReason is not null)
                    return ExtractResult.Failure(subsequent.FailureReason);
                segments.Add(subsequent.Text!);
            }

            // For example, segments "Hi " and "there\n" give "Hi there". If the result is only
            // whitespace, it is reported as a failure, not as empty text.
            var joined = string.Concat(segments);
            var trimmed = joined.Trim();
            return trimmed.Length > 0
                ? ExtractResult.Success(trimmed)
                : ExtractResult.Failure("trim collapsed to empty");
        }
        catch (InvalidDataException ex)
        {
            return ExtractResult.Failure(ex.Message);
        }
        catch (DecoderFallbackException ex)
        {
            return ExtractResult.Failure($"text decode failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            return ExtractResult.Failure($"unexpected: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static string? SkipHeader(TypedstreamReader reader)
    {
        // The magic is 2 prefix bytes plus the 11-byte label, so 13 bytes in all. Shorter input
        // fails before any byte is read.
        if (!reader.HasRemaining(MagicPrefix.Length + MagicLabel.Length))
            return "input shorter than typedstream magic";

        for (var i = 0; i < MagicPrefix.Length; i++)
            if (reader.ReadByte() != MagicPrefix[i]) return "magic prefix mismatch";

        for (var i = 0; i < MagicLabel.Length; i++)
            if (reader.ReadByte() != MagicLabel[i]) return "magic label mismatch";

        reader.ReadSignedIntegerLE(); // system version — consumed to keep the reader aligned
        return null;
    }

    private sealed record CacheEntry(byte[] Prefix, int Length);
}
