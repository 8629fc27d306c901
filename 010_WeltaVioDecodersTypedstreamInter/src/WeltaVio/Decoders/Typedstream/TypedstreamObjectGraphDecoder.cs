/*
 * Public entry point that tells non-typedstream input apart from typedstream input that fails to
 * decode. It checks the 13-byte magic at offset 0, then hands the bytes to
 * NSAttributedStringExtractor.
 */
using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Decoders.Typedstream.Internal;

namespace WeltaVio.Decoders.Typedstream;

public sealed class TypedstreamObjectGraphDecoder : IAttributedBodyDecoder
{
    public const string VersionStamp = "ts2";

    private static readonly byte[] MagicPrefix = [4, 11];
    private static readonly byte[] MagicLabel = "streamtyped"u8.ToArray();

    public string Version => VersionStamp;

    public DecodeResult Decode(byte[]? attributedBody)
    {
        // A null input, or one shorter than 13 bytes, cannot hold the magic, so it is reported as
        // not typedstream and not as a decode error.
        if (attributedBody is null || attributedBody.Length < MagicPrefix.Length + MagicLabel.Length)
            return new DecodeResult(null, DecodeFormat.NotTypedstream, "not typedstream");

        if (attributedBody[0] != MagicPrefix[0] || attributedBody[1] != MagicPrefix[1])
            return new DecodeResult(null, DecodeFormat.NotTypedstream, "not typedstream");

        for (var i = 0; i < MagicLabel.Length; i++)
        {
            if (attributedBody[MagicPrefix.Length + i] != MagicLabel[i])
                return new DecodeResult(null, DecodeFormat.NotTypedstream, "not typedstream");
        }

        var result = NSAttributedStringExtractor.Extract(attributedBody);
        var text = result.Text;

        // Once the magic matches, the format is Typedstream even when extraction fails, and the
        // extractor's reason is passed through.
        return text is null
            ? new DecodeResult(null, DecodeFormat.Typedstream, result.FailureReason)
            : new DecodeResult(text, DecodeFormat.Typedstream, null);
    }
}
