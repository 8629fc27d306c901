/*
 * Wraps ObjectGraph.Extract and converts its result into this type's own success/failure pair.
 */
namespace WeltaVio.Decoders.Typedstream.Internal;

internal static class NSAttributedStringExtractor
{
    internal readonly record struct ExtractionResult(string? Text, string? FailureReason)
    {
        internal static ExtractionResult Success(string text) => new(text, null);
        internal static ExtractionResult Failure(string reason) => new(null, reason);
    }

    internal static ExtractionResult Extract(byte[] data)
    {
        var inner = ObjectGraph.Extract(data);
        var text = inner.Text;
        // A null text is always a failure; if the inner result gave no reason, a fixed fallback
        // message is used so callers still see a reason.
        return text is null
            ? ExtractionResult.Failure(inner.FailureReason ?? "extract failed without reason")
            : ExtractionResult.Success(text);
    }
}
