namespace WeltaVio.Core.BalloonPlugins.Handwriting;

/// <summary>
/// One point in a handwriting stroke. X and Y are signed integers;
/// negative values are legal.
/// Width is the per-sample width value from the stream.
/// </summary>
public sealed record HandwritingPoint(int X, int Y, int Width);

/// <summary>
/// A single pen-down-to-pen-up stroke. Points are in chronological order.
/// </summary>
public sealed record HandwritingStroke(IReadOnlyList<HandwritingPoint> Points);

/// <summary>
/// Bounding box recorded for the drawing surface.
/// </summary>
public sealed record HandwritingFrame(int OriginX, int OriginY, int Width, int Height)
{
    /// <summary>True when both dimensions are positive.
    /// A zero or negative dimension has no capture frame to normalise against.
    /// </summary>
    public bool IsValid => Width > 0 && Height > 0;
}

/// <summary>
/// Decoded handwriting message. Strokes are in chronological order.
/// </summary>
public sealed record HandwritingDecoded(
    long CreatedAtMs,
    string Id,
    HandwritingFrame Frame,
    IReadOnlyList<HandwritingStroke> Strokes);
