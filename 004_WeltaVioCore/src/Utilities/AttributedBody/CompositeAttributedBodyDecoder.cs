using System;
using System.Collections.Generic;
using System.Linq;

namespace WeltaVio.Core.Utilities.AttributedBody;

/// <summary>
/// Iterates over a collection of <see cref="IAttributedBodyDecoder"/> strategies in order and
/// returns the first result with a non-empty <see cref="DecodeResult.Text"/>; otherwise the last result.
/// </summary>
public sealed class CompositeAttributedBodyDecoder : IAttributedBodyDecoder
{
    private readonly IAttributedBodyDecoder[] _decoders;

    public CompositeAttributedBodyDecoder(IEnumerable<IAttributedBodyDecoder> decoders)
    {
        ArgumentNullException.ThrowIfNull(decoders);
        // The sequence is copied once so later changes to the caller's collection do not affect
        // decoding.
        _decoders = decoders.ToArray();
    }

    /// <summary>
    /// e.g. decoders with versions "a1" and "b2" report "a1+b2"; order follows construction order.
    /// </summary>
    public string Version => string.Join("+", _decoders.Select(d => d.Version));

    public DecodeResult Decode(byte[]? attributedBody)
    {
        if (_decoders.Length == 0)
            return new DecodeResult(null, DecodeFormat.Unknown, "no decoders configured");

        // With every decoder failing, the result from the last one is returned, so its
        // FailureReason is what the caller sees.
        var last = default(DecodeResult);
        foreach (var d in _decoders)
        {
            var result = d.Decode(attributedBody);
            if (!string.IsNullOrEmpty(result.Text))
                return result;

            last = result;
        }

        return last;
    }
}
