/*
 * Decodes a typedstream attributedBody in two steps: it locates the NSString payload, then reads
 * that payload's text. Each way this can fail becomes a Typedstream DecodeResult with a reason,
 * and a warning or error is logged along the way.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Utilities.AttributedBody;

namespace WeltaVio.Decoders.Heuristic.Internal;

/// <summary>
/// Top-level decode boundary for typedstream attributedBody BLOBs: orchestrates
/// payload location (<see cref="NsStringPayloadLocator"/>) and text decoding
/// (<see cref="TypedstreamStringReader"/>), and owns logging + error containment.
/// </summary>
internal static class TypedstreamTextDecoder
{
    internal static DecodeResult Decode(byte[] data, ILogger? logger)
    {
        try
        {
            var location = NsStringPayloadLocator.Locate(data);
            if (!location.Found)
            {
                // MarkerFound tells apart a blob with no NSString marker from one where the marker
                // exists but no length layout matched. The two cases get different reason strings.
                if (!location.MarkerFound)
                {
                    logger?.LogWarning("attributedBody typedstream: NSString marker not found");
                    return new DecodeResult(null, DecodeFormat.Typedstream, "typedstream: NSString marker not found");
                }

                logger?.LogWarning("attributedBody typedstream: could not locate NSString payload after marker");
                return new DecodeResult(null, DecodeFormat.Typedstream, "typedstream: could not locate NSString payload after marker");
            }

            var result = TypedstreamStringReader.Read(data, location.StringStart, location.CharCount);
            if (result.Text is { } decoded)
            {
                return new DecodeResult(decoded, DecodeFormat.Typedstream);
            }

            // This matches a substring of the reader's "typedstream: empty string at pos N"
            // message, so only that failure is logged. A trim-collapse failure returns its reason
            // without a log entry.
            if (result.FailureReason is { } reason && reason.Contains("empty string"))
            {
                logger?.LogWarning("attributedBody typedstream: empty string at pos={Pos}", location.StringStart);
            }

            return new DecodeResult(null, DecodeFormat.Typedstream, result.FailureReason);
        }
        catch (Exception ex)
        {
            // Any exception thrown while locating or reading becomes a null-text result whose
            // reason names the exception type.
            logger?.LogError(ex, "attributedBody typedstream: decode failed");
            return new DecodeResult(null, DecodeFormat.Typedstream, "typedstream: decode failed (" + ex.GetType().Name + ")");
        }
    }
}
