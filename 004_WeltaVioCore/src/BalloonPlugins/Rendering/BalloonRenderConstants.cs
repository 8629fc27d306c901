namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Fixed rendering constants for the Digital Touch + GamePigeon derived-image
/// functions. Strictly additive and Apple-only display substitution —
/// no contracts, schema, ledger, or export-format change. The renderer maps the
/// decoded vector stroke history onto this pixel grid; the SAME renderer output
/// feeds the redacted derived-image path.
/// </summary>
public static class BalloonRenderConstants
{
    /// <summary>
    /// Square output side length, in pixels. The rendered 300x300 latest-state
    /// output is exactly what the existing balloon try icon shows; there
    /// is no user-visible dimension control today, so 300 IS the final rendered
    /// surface. One canonical size simplifies masking, caching, and audit output.
    /// Internal supersampling is allowed (it is not a user-visible control).
    /// </summary>
    public const int CanvasSize = 300;

    /// <summary>Uniform inset from every canvas edge, in pixels.</summary>
    public const int Padding = 12;

    /// <summary>Minimum stroke width in CANVAS pixels — keeps thin traces visible.</summary>
    public const int MinStrokeWidth = 2;

    /// <summary>
    /// Maximum stroke width in CANVAS pixels. Decoded coordinates are normalized
    /// to a 0.0–1.0 range, so stroke width is intentionally capped to prevent an
    /// artificially huge blob that would look nothing like a draw trace.
    /// </summary>
    public const int MaxStrokeWidth = 8;
}
