namespace WeltaVio.Core.Rendering;

/// <summary>
/// Pure mapping from the user's configured bubble point size to the dimensionless
/// <see cref="MessageRenderContext.FontSizeScale"/> the content builders multiply
/// per span.
/// </summary>
public static class FontSizeScaleMapper
{
    /// <summary>
    /// The baseline bubble point size; the scale is 1.0 exactly at this size.
    /// </summary>
    public const float BaselinePointSize = 10f;

    /// <summary>
    /// Per-span font-size multiplier for a configured bubble point size. Exactly
    /// 1.0 at <see cref="BaselinePointSize"/>; below 1.0 for smaller settings;
    /// above 1.0 for larger ones. Proportional (<c>p / 10</c>).
    /// </summary>
    public static float FromPointSize(int pointSize)
    {
        // Linear with no clamp: 12 gives 1.2, 8 gives 0.8, and 0 or negative sizes give a zero or
        // negative scale.
        return pointSize / BaselinePointSize;
    }
}
