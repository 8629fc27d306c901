namespace WeltaVio.App.Client.Services;

/// <summary>
/// The discrete image-scale stops: 0.25×, 0.5×, 1×, 1.5×, 2×.
/// </summary>
public static class ImageScaleSliderMap
{
    /// <summary>
    /// The stops, ascending; index <c>2</c> is the default.
    /// </summary>
    public static readonly double[] Stops = [0.25, 0.5, 1.0, 1.5, 2.0];

    /// <summary>
    /// Number of stops.
    /// </summary>
    public static int StopCount => Stops.Length;

    /// <summary>
    /// Index of the <see cref="ImageScaleService.Default" /> = 1× stop, derived from
    /// <see cref="Stops" /> rather than hard-coded.
    /// </summary>
    public static int DefaultIndex => IndexOf(ImageScaleService.Default);

    /// <summary>
    /// The stop at <paramref name="index" />, clamped to the stop range.
    /// </summary>
    public static double FromIndex(int index)
        => Stops[Math.Clamp(index, 0, Stops.Length - 1)];

    /// <summary>
    /// Index of the stop nearest to <paramref name="scale" />; ties resolve to the lower stop.
    /// </summary>
    public static int IndexOf(double scale)
    {
        // Clamping first keeps NaN out of the distance comparison and pins out-of-range values to
        // an end stop.
        var clamped = ImageScaleService.Clamp(scale);
        var best = 0;
        for (var i = 1; i < Stops.Length; i++)
        {
            // The strict less-than keeps the earlier index on an exact tie, so 0.75 resolves to
            // 0.5, not 1.0.
            if (Math.Abs(Stops[i] - clamped) < Math.Abs(Stops[best] - clamped))
            {
                best = i;
            }
        }

        // The loop starts best at 0, so Stops must stay non-empty and ascending for the tie rule
        // to mean the lower stop.
        return best;
    }

    /// <summary>
    /// Snaps <paramref name="scale" /> to the nearest stop, so the control always sits on a valid
    /// value.
    /// </summary>
    public static double Snap(double scale) => FromIndex(IndexOf(scale));

    /// <summary>
    /// Moves <paramref name="steps" /> stops from whichever stop is nearest the current scale,
    /// clamped at both ends of the <c>0.25</c>–<c>2.0</c> range.
    /// </summary>
    public static double Step(double scale, int steps)
        => FromIndex(IndexOf(scale) + steps);

    /// <summary>
    /// A stop's position along the slider track as a <c>0</c>–<c>1</c> fraction.
    /// </summary>
    public static double PositionOf(double scale)
        => StopCount > 1 ? (double)IndexOf(scale) / (StopCount - 1) : 0;
}
