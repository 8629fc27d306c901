using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Exact outcome of <see cref="IBalloonImageRenderer.Classify"/> — distinguishes decode
/// success from every distinct failure mode so callers never conflate
/// supported-but-nonrenderable with unsupported-bundle or decode-failed.
/// </summary>
public enum BalloonRenderDecodeStatus
{
    /// <summary>Payload is zero-length after null-safe handling.</summary>
    EmptyPayload,
    /// <summary>Bundle id does not match any supported plugin.</summary>
    UnsupportedBundle,
    /// <summary>Plugin decoder threw or returned undecodeable data.</summary>
    DecodeFailed,
    /// <summary>Consensus custom-render bundle with renderable decoded payload.</summary>
    DecodedRenderable,
    /// <summary>
    /// Supported bundle with valid decoded payload, but no renderable geometry
    /// (e.g. Digital Touch variant not yet supported for image render).
    /// </summary>
    DecodedNotRenderable,
    Rendered = DecodedRenderable, NoVisibleRenderPath = DecodedNotRenderable
}
