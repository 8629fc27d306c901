using System.Globalization;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Per-balloon structural descriptor produced during the decode-and-render pipeline,
/// summarised as a one-line tag string without re-decoding the payload.
/// </summary>
/// <param name="Status">Top-level outcome of the broader pipeline (decode plus render).</param>
/// <param name="SkipReason">Concrete reason the renderer declined to produce a PNG, when applicable.</param>
/// <param name="PayloadBytes">Length of the payload bytes handed to the renderer.</param>
/// <param name="Compression">Compression byte from the recovered frame header (1 = uncompressed, 4 = XZ).</param>
/// <param name="FrameWidth">Frame width in pixels from the decoded header.</param>
/// <param name="FrameHeight">Frame height in pixels from the decoded header.</param>
/// <param name="StrokeCount">Number of decoded strokes.</param>
/// <param name="TotalPointCount">Sum of per-stroke point counts across all strokes.</param>
/// <param name="BboxExtentW">Bounding-box width across all decoded points.</param>
/// <param name="BboxExtentH">Bounding-box height across all decoded points.</param>
/// <param name="MinStrokeWidth">Smallest per-point Width observed.</param>
/// <param name="MaxStrokeWidth">Largest per-point Width observed.</param>
/// <param name="AllPointsCoincident">Whether every decoded point shares the exact same X and Y.</param>
public readonly record struct BalloonRenderDiagnostic(
    BalloonRenderDecodeStatus Status,
    BalloonRenderSkipReason? SkipReason,
    int PayloadBytes,
    int? Compression,
    int? FrameWidth,
    int? FrameHeight,
    int? StrokeCount,
    int? TotalPointCount,
    int? BboxExtentW,
    int? BboxExtentH,
    int? MinStrokeWidth,
    int? MaxStrokeWidth,
    bool AllPointsCoincident)
{
    /// <summary>
    /// Used when there is nothing to decode; only the payload length is known, so every geometry
    /// field stays null and the tag line carries just status and bytes.
    /// </summary>
    public static BalloonRenderDiagnostic Empty(int payloadBytes)
        => new(
            Status: BalloonRenderDecodeStatus.EmptyPayload,
            SkipReason: null,
            PayloadBytes: payloadBytes,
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

    /// <summary>
    /// Build the per-line tag string:
    /// <c>balloon=&lt;handwriting|digitaltouch|other&gt; status=&lt;...&gt; reason=&lt;...&gt;
    /// bytes=&lt;...&gt; compression=&lt;...&gt; frame=&lt;...&gt; strokes=&lt;...&gt;
    /// points=&lt;...&gt; bbox=&lt;...&gt; width=&lt;...&gt; coincident=&lt;bool&gt;</c>.
    /// Absent fields are dropped so the line stays readable for early-decode
    /// failures that never built any of the geometry summary.
    /// </summary>
    public string ToTagString(string? balloonBundleId)
    {
        // Keys are only emitted when their value exists, so the separator logic in Append must not
        // assume a leading balloon key.
        var sb = new System.Text.StringBuilder();

        string? shortBalloonTag = ShortBundleTag(balloonBundleId);
        // A null or empty bundle id yields no balloon key at all, so the line may start with
        // status instead.
        if (shortBalloonTag is not null)
        {
            sb.Append("balloon=").Append(shortBalloonTag);
        }

        Append(sb, "status", StatusToString(Status));
        if (SkipReason is { } reason)
        {
            Append(sb, "reason", SkipReasonToString(reason));
        }

        Append(sb, "bytes", PayloadBytes.ToString(CultureInfo.InvariantCulture));
        if (Compression is { } compression)
        {
            Append(sb, "compression", CompressionToString(compression));
        }

        // Frame, bbox and width print only when both halves are present; a lone value would render
        // as a misleading pair.
        if (FrameWidth is { } width && FrameHeight is { } height)
        {
            // Interpolation uses the current culture, unlike the InvariantCulture calls; for ints
            // this gives plain digits, e.g. 300x150.
            Append(sb, "frame", $"{width}x{height}");
        }

        if (StrokeCount is { } strokes)
        {
            Append(sb, "strokes", strokes.ToString(CultureInfo.InvariantCulture));
        }

        if (TotalPointCount is { } points)
        {
            Append(sb, "points", points.ToString(CultureInfo.InvariantCulture));
        }

        if (BboxExtentW is { } bboxW && BboxExtentH is { } bboxH)
        {
            Append(sb, "bbox", $"{bboxW}x{bboxH}");
        }

        if (MinStrokeWidth is { } minWidth && MaxStrokeWidth is { } maxWidth)
        {
            Append(sb, "width", $"{minWidth}..{maxWidth}");
        }

        // Only the true case is written, so absence of the key means false.
        if (AllPointsCoincident)
        {
            Append(sb, "coincident", "true");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Adds a space only after existing content, giving single-space separation whether or not the
    /// balloon key was written.
    /// </summary>
    private static void Append(System.Text.StringBuilder sb, string key, string value)
    {
        if (sb.Length > 0)
        {
            sb.Append(' ');
        }

        sb.Append(key).Append('=').Append(value);
    }

    /// <summary>
    /// Any non-empty unrecognised bundle id collapses to other, so distinct unknown providers are
    /// indistinguishable in the log.
    /// </summary>
    private static string? ShortBundleTag(string? bundleId)
        => bundleId switch
        {
            "com.apple.Handwriting.HandwritingProvider" => "handwriting",
            "com.apple.DigitalTouchBalloonProvider" => "digitaltouch",
            null or "" => null,
            _ => "other",
        };

    /// <summary>
    /// The unknown fallback keeps the tag line total if new enum members are added without updating
    /// this map.
    /// </summary>
    private static string StatusToString(BalloonRenderDecodeStatus status)
        => status switch
        {
            BalloonRenderDecodeStatus.EmptyPayload => "empty_payload",
            BalloonRenderDecodeStatus.UnsupportedBundle => "unsupported_bundle",
            BalloonRenderDecodeStatus.DecodeFailed => "decode_failed",
            BalloonRenderDecodeStatus.DecodedRenderable => "decoded_renderable",
            BalloonRenderDecodeStatus.DecodedNotRenderable => "decoded_not_renderable",
            _ => "unknown",
        };

    private static string SkipReasonToString(BalloonRenderSkipReason reason)
        => reason switch
        {
            BalloonRenderSkipReason.NoStrokes => "no_strokes",
            BalloonRenderSkipReason.NoPositiveWidth => "no_positive_width",
            BalloonRenderSkipReason.ZeroExtentBbox => "zero_extent_bbox",
            BalloonRenderSkipReason.UnsupportedDtVariant => "unsupported_dt_variant",
            BalloonRenderSkipReason.DtSketchEmpty => "dt_sketch_empty",
            BalloonRenderSkipReason.Other => "other",
            _ => "unknown",
        };

    /// <summary>
    /// Only 1 and 4 are named; any other value keeps its number, e.g. 2 prints unknown(2).
    /// </summary>
    private static string CompressionToString(int compression)
        => compression switch
        {
            1 => "none",
            4 => "xz",
            _ => $"unknown({compression})",
        };
}
