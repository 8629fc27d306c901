using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Decoders.Heuristic.Internal;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Decoders.Heuristic;

/// <summary>
/// v1 heuristic decoder for legacy <c>message.attributedBody</c> BLOBs.
/// </summary>
/// <remarks>
/// <para>
/// The <see cref="Version"/> stamp <c>"v1"</c> is persisted in
/// <c>Messages.AttributedBodyDecoderVersion</c>. Reasoned refusals from
/// <see cref="Decode"/> do not mutate that column; unexpected exceptions are
/// caught and logged by the format decoders, and the column remains unset unless a concrete
/// implementation writes success outcomes elsewhere.
/// </para>
/// <para>
/// Payload-structure failures that <see cref="Decode"/> can reason about do not
/// throw: they return null text with e.g.
/// <c>"typedstream: NSString marker not found"</c>. Those strings feed Doctor
/// classification — changing them will silently change which outcome
/// chip is computed. An unexpected exception is caught by the format decoder,
/// logged, and returned as null text with a <c>"... decode failed (ExceptionType)"</c>
/// reason.
/// </para>
/// </remarks>
public sealed class HeuristicAttributedBodyDecoder : IAttributedBodyDecoder
{
    /// <summary>Default decoder version stamp.</summary>
    public const string VersionStamp = "v1";

    /// <summary>
    /// Typedstream blobs are recognised by these two leading bytes alone. No other header check
    /// happens before the blob is handed to the typedstream decoder.
    /// </summary>
    private static readonly byte[] TypedstreamMagic = { 4, 11 };

    /// <summary>
    /// Decode compares only the first four bytes of this prefix, and only for blobs of at least six
    /// bytes.
    /// </summary>
    private static readonly byte[] BplistMagic = "bplist"u8.ToArray();

    private readonly ILogger<HeuristicAttributedBodyDecoder>? _logger;

    public HeuristicAttributedBodyDecoder()
    {
        _logger = null;
    }

    /// <summary>
    /// Creates a decoder with optional diagnostic logging.
    /// </summary>
    /// <param name="logger">
    /// Optional logger used to emit warnings about unrecognized attributedBody
    /// blobs (unknown format, missing markers, empty strings, decode failures)
    /// and errors for unexpected exceptions.
    /// </param>
    public HeuristicAttributedBodyDecoder(ILogger<HeuristicAttributedBodyDecoder>? logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string Version => VersionStamp;

    /// <inheritdoc />
    public DecodeResult Decode(byte[] attributedBody)
    {
        // Null and one-byte inputs get the same "unknown format" reason as unrecognised blobs.
        // Unlike unrecognised blobs, nothing is logged for them.
        if (attributedBody is null || attributedBody.Length < 2)
        {
            return new DecodeResult(null, DecodeFormat.Unknown, "unknown format");
        }

        // First two bytes must be TypedstreamMagic (4, 11).
        if (attributedBody[0] == TypedstreamMagic[0] && attributedBody[1] == TypedstreamMagic[1])
        {
            return TypedstreamTextDecoder.Decode(attributedBody, _logger);
        }

        // A blob shorter than six bytes never reaches the bplist parser, even when its first four
        // bytes match.
        if (attributedBody.Length >= 6
            && attributedBody[0] == BplistMagic[0]
            && attributedBody[1] == BplistMagic[1]
            && attributedBody[2] == BplistMagic[2]
            && attributedBody[3] == BplistMagic[3])
        {
            return BplistAttributedBodyDecoder.Decode(attributedBody, _logger);
        }

        // The length check above guarantees that both indexes exist. The leading bytes are logged
        // in hex so that unknown formats can be told apart.
        _logger?.LogWarning(
            "attributedBody: unknown format (first bytes: {B0:X2} {B1:X2})",
            attributedBody[0],
            attributedBody[1]);

        // This reason text matches the short-input case. Callers classify on the text, so both
        // paths must stay identical.
        return new DecodeResult(null, DecodeFormat.Unknown, "unknown format");
    }
}
