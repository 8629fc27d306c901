/*
 * Turns a balloon plugin payload into PNG bytes, and separately reports whether such a payload
 * could be rendered, choosing the path by an exact match on the bundle identifier. Render and
 * Classify share the same guard against an empty identifier or payload. Handwriting goes to a
 * classifier and a renderer built around one shared summarizer. Digital Touch payloads are decoded
 * first, then passed to the first variant renderer that accepts them. BalloonPngEncoder converts a
 * finished SKBitmap into PNG bytes.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders the native iMessage balloon plugins that draw in their own payload to PNG bytes.
/// Handwriting Messages (<c>com.apple.Handwriting.HandwritingProvider</c>) draws strokes; Digital
/// Touch Effects (<c>com.apple.DigitalTouchBalloonProvider</c>) dispatches to the per-variant
/// renderers (sketch, heartbeat, tap, kiss, fireball).
/// </summary>
public sealed class BalloonImageRenderer : IBalloonImageRenderer
{
    /// <summary>
    /// A C# string switch compares these identifiers ordinally and case-sensitively, so a
    /// differently cased identifier falls through as unsupported.
    /// </summary>
    private const string HandwritingBundleId = "com.apple.Handwriting.HandwritingProvider";
    private const string DigitalTouchBundleId = "com.apple.DigitalTouchBalloonProvider";

    private readonly HandwritingClassifier _handwritingClassifier;
    private readonly HandwritingRenderer _handwritingRenderer;
    private readonly IReadOnlyList<IDigitalTouchVariantRenderer> _variantRenderers;

    public BalloonImageRenderer()
    {
        // The same summarizer instance is passed to both the classifier and the renderer.
        var summarizer = new HandwritingSummarizer();
        _handwritingClassifier = new HandwritingClassifier(summarizer);
        _handwritingRenderer = new HandwritingRenderer(summarizer);
        // Order matters, because RenderDigitalTouch uses the first entry whose CanRender accepts
        // the decoded payload, so an earlier renderer wins when two accept.
        _variantRenderers = new IDigitalTouchVariantRenderer[]
        {
            new SketchVariantRenderer(),
            new HeartbeatVariantRenderer(),
            new TapVariantRenderer(),
            new KissVariantRenderer(),
            new FireballVariantRenderer(),
        };
    }

    public byte[]? Render(string balloonBundleId, ReadOnlySpan<byte> payload)
    {
        // A null or empty identifier, or a zero-length payload, returns null before any decoding
        // happens.
        if (string.IsNullOrEmpty(balloonBundleId) || payload.IsEmpty) return null;
        // Unknown identifiers give null, and each branch may also return null on its own.
        byte[]? rendered = balloonBundleId switch
        {
            HandwritingBundleId => _handwritingRenderer.Render(payload),
            DigitalTouchBundleId => RenderDigitalTouch(payload),
            _ => null,
        };
        return rendered;
    }

    public bool IsRenderable(string balloonBundleId, ReadOnlySpan<byte> payload)
        => Classify(balloonBundleId, payload, out _);

    public bool Classify(string balloonBundleId, ReadOnlySpan<byte> payload, out BalloonRenderDiagnostic diagnostic)
    {
        if (string.IsNullOrEmpty(balloonBundleId) || payload.IsEmpty)
        {
            // The diagnostic records the real payload length, so it is nonzero when only the
            // identifier was missing.
            diagnostic = BalloonRenderDiagnostic.Empty(payload.Length);
            return false;
        }

        switch (balloonBundleId)
        {
            case HandwritingBundleId:
                return _handwritingClassifier.Classify(payload, out diagnostic);
            case DigitalTouchBundleId:
                return ClassifyDigitalTouch(payload, out diagnostic);
            default:
                // Only the status and the payload length are set here; every other field is null
                // and the flag is false.
                diagnostic = new BalloonRenderDiagnostic(
                    BalloonRenderDecodeStatus.UnsupportedBundle,
                    null, payload.Length,
                    null, null, null, null, null, null, null, null, null,
                    false);
                return false;
        }
    }

    private byte[]? RenderDigitalTouch(ReadOnlySpan<byte> payload)
    {
        // A failed decode and a successful decode with a null result are both treated as
        // unrenderable.
        if (!WeltaVio.Core.BalloonPlugins.DigitalTouch.DigitalTouchDecoder.TryDecode(payload, out var decoded) || decoded is null)
            return null;
        foreach (var renderer in _variantRenderers)
        {
            // The first accepting renderer's result is returned even when it is null; later
            // renderers are not tried.
            if (renderer.CanRender(decoded)) return renderer.Render(decoded);
        }
        return null;
    }

    /// <summary>
    /// The decision rests only on the decoded payload's type and, for sketches, the colour count;
    /// no variant renderer is called.
    /// </summary>
    private static bool ClassifyDigitalTouch(ReadOnlySpan<byte> payload, out BalloonRenderDiagnostic diagnostic)
    {
        if (!WeltaVio.Core.BalloonPlugins.DigitalTouch.DigitalTouchDecoder.TryDecode(payload, out var decoded) || decoded is null)
        {
            diagnostic = new BalloonRenderDiagnostic(BalloonRenderDecodeStatus.DecodeFailed, null, payload.Length,
                null, null, null, null, null, null, null, null, null,
                false);
            return false;
        }

        bool supported;
        BalloonRenderSkipReason? reason;
        switch (decoded.Payload)
        {
            case WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants.SketchPayload sketch:
                // A sketch with zero colours is reported as NoVisibleRenderPath with
                // DtSketchEmpty.
                supported = sketch.Colors.Count > 0;
                reason = supported ? null : BalloonRenderSkipReason.DtSketchEmpty;
                break;
            case WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants.HeartbeatPayload:
            case WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants.TapPayload:
            case WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants.KissPayload:
            case WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants.FireballPayload:
                supported = true;
                reason = null;
                break;
            // A null Payload also lands here, because type patterns never match null.
            default:
                supported = false;
                reason = BalloonRenderSkipReason.UnsupportedDtVariant;
                break;
        }

        diagnostic = new BalloonRenderDiagnostic(
            supported ? BalloonRenderDecodeStatus.Rendered : BalloonRenderDecodeStatus.NoVisibleRenderPath,
            reason, payload.Length,
            null, null, null, null, null, null, null, null, null,
            false);
        return supported;
    }
}

internal static class BalloonPngEncoder
{
    internal static byte[]? Encode(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        // A null or zero-size encode result becomes null, so callers never receive an empty array.
        if (png is null || png.Size == 0) return null;
        return png.ToArray();
    }
}
