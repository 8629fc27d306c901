/*
 * Decodes a handwriting payload and decides, without drawing, whether it would yield an image,
 * recording the outcome as a BalloonRenderDiagnostic. The decoded strokes go through the shared
 * HandwritingSummarizer, and the checks match the early exits in HandwritingRenderer: a failed
 * decode, no strokes, or no point with positive width. The bool result equals the renderable
 * decision, and the out diagnostic is assigned on every path.
 */
using WeltaVio.Core.BalloonPlugins.Handwriting;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

internal sealed class HandwritingClassifier
{
    private readonly HandwritingSummarizer _summarizer;

    internal HandwritingClassifier(HandwritingSummarizer summarizer)
    {
        _summarizer = summarizer;
    }

    internal bool Classify(ReadOnlySpan<byte> payload, out BalloonRenderDiagnostic diagnostic)
    {
        // A false result and a null decoded value both count as a decode failure; no geometry
        // exists yet, so every summary field stays null.
        if (!HandwritingDecoder.TryDecode(payload, out HandwritingDecoded? decoded) || decoded is null)
        {
            diagnostic = new BalloonRenderDiagnostic(
                Status: BalloonRenderDecodeStatus.DecodeFailed,
                SkipReason: null,
                PayloadBytes: payload.Length,
                Compression: null,
                FrameWidth: null,
                FrameHeight: null,
                StrokeCount: null,
                TotalPointCount: null,
                BboxExtentW: null,
                BboxExtentH: null,
                MinStrokeWidth: null,
                MaxStrokeWidth: null,
                AllPointsCoincident: false);
            return false;
        }

        HandwritingGeometry geometry = _summarizer.Summarize(decoded);

        bool renderable;
        BalloonRenderSkipReason? skipReason;
        // Order matters: an empty stroke list is reported as NoStrokes even though it also has no
        // positive width. Strokes that hold no points reach the second branch, because
        // HasPositiveWidth stays false when no point is seen.
        if (geometry.StrokeCount == 0)
        {
            renderable = false;
            skipReason = BalloonRenderSkipReason.NoStrokes;
        }
        else if (!geometry.HasPositiveWidth)
        {
            renderable = false;
            skipReason = BalloonRenderSkipReason.NoPositiveWidth;
        }
        else
        {
            renderable = true;
            skipReason = null;
        }

        BalloonRenderDecodeStatus status = renderable
            ? BalloonRenderDecodeStatus.DecodedRenderable
            : BalloonRenderDecodeStatus.DecodedNotRenderable;

        // Compression is always null on this path. Bbox and width fields are gated on HasAnyPoint
        // because the summarizer fills them with 0 when there are no points, which would otherwise
        // print as a real 0x0 bbox and width 0..0.
        diagnostic = new BalloonRenderDiagnostic(
            Status: status,
            SkipReason: skipReason,
            PayloadBytes: payload.Length,
            Compression: null,
            FrameWidth: decoded.Frame.IsValid ? decoded.Frame.Width : null,
            FrameHeight: decoded.Frame.IsValid ? decoded.Frame.Height : null,
            StrokeCount: geometry.StrokeCount,
            TotalPointCount: geometry.TotalPointCount,
            BboxExtentW: geometry.HasAnyPoint ? geometry.BboxExtentW : null,
            BboxExtentH: geometry.HasAnyPoint ? geometry.BboxExtentH : null,
            MinStrokeWidth: geometry.HasAnyPoint ? geometry.MinWidth : null,
            MaxStrokeWidth: geometry.HasAnyPoint ? geometry.MaxWidth : null,
            AllPointsCoincident: geometry.AllPointsCoincident);

        return renderable;
    }
}

/// <summary>
/// Geometry summary computed by <see cref="HandwritingSummarizer"/>'s single pass
/// over a <see cref="HandwritingDecoded"/> value. Carries stroke and point counts,
/// the point flags, and the per-axis bounding box so the later stages can branch on
/// pure geometry without re-iterating.
/// </summary>
internal readonly struct HandwritingGeometry
{
    public int StrokeCount { get; init; }

    public int TotalPointCount { get; init; }

    public bool HasAnyPoint { get; init; }

    public bool HasPositiveWidth { get; init; }

    public bool AllPointsCoincident { get; init; }

    public int MinX { get; init; }

    public int MaxX { get; init; }

    public int MinY { get; init; }

    public int MaxY { get; init; }

    public int MinWidth { get; init; }

    public int MaxWidth { get; init; }

    /// <summary>
    /// Extent is max minus min, so points spanning X 10 to 20 give 10, and a single column of
    /// points gives 0.
    /// </summary>
    public int BboxExtentW => MaxX - MinX;

    public int BboxExtentH => MaxY - MinY;
}
