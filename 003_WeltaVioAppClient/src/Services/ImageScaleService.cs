using System.Globalization;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The circuit's scale-factor multiplier for scalable images.
/// </summary>
public sealed class ImageScaleService : IImageScaleService
{
    /// <summary>
    /// The default scale. Part of assembly <c>WeltaVio.App.Client</c>
    /// </summary>
    public const double Default = 1.0;

    /// <summary>
    /// The valid scale minimum. Part of assembly
    /// <c>WeltaVio.App.Client</c>
    /// </summary>
    public const double Minimum = 0.25;

    /// <summary>
    /// The valid scale maximum. Part of assembly
    /// <c>WeltaVio.App.Client</c>
    /// </summary>
    public const double Maximum = 2.0;

    private double _scale = Default;

    /// <summary>Part of assembly <c>WeltaVio.App.Client</c></summary>
    public double Scale => _scale;

    /// <inheritdoc />
    public event Action<double>? ScaleChanged;

    /// <inheritdoc />
    public event Action<double>? ScaleCommitted;

    /// <inheritdoc />
    public void Preview(double scale)
        => Apply(ImageScaleSliderMap.Snap(scale));

    /// <inheritdoc />
    public void Commit(double scale)
    {
        // Listeners receive the snapped stop, so a slider value of 1.2 is committed as 1.0, never
        // as 1.2.
        var snapped = ImageScaleSliderMap.Snap(scale);
        Apply(snapped);
        ScaleCommitted?.Invoke(snapped);
    }

    /// <inheritdoc />
    public void Restore(double scale)
        => Apply(ImageScaleSliderMap.Snap(scale));

    /// <summary>
    /// Clamps <paramref name="scale" /> to the <c>0.25</c>–<c>2.0</c> range;
    /// non-finite values map to <see cref="Default" />.
    /// </summary>
    public static double Clamp(double scale)
        => double.IsFinite(scale) ? Math.Clamp(scale, Minimum, Maximum) : Default;

    /// <summary>
    /// Parses a stored value invariant-culture, so a comma-decimal host locale can never
    /// mis-read <c>1.5</c>. The result is clamped; an empty,
    /// malformed, or non-finite value returns null.
    /// </summary>
    public static double? Parse(string? stored)
    {
        // Every rejected input returns null rather than Default, so callers can tell "nothing
        // stored" apart from a stored 1.0.
        if (string.IsNullOrWhiteSpace(stored)
            || !double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || !double.IsFinite(parsed))
        {
            return null;
        }

        // Parse only clamps and does not snap, so a stored "0.3" comes back as 0.3 until Restore
        // snaps it.
        return Clamp(parsed);
    }

    /// <summary>
    /// Formats a scale for storage, culture-invariant and in short form.
    /// </summary>
    public static string ToStored(double scale)
        => Clamp(scale).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whole-number percentage for the slider's readout.
    /// </summary>
    public static int ToPercent(double scale)
        => (int)Math.Round(Clamp(scale) * 100);

    /// <summary>
    /// All three public mutators reach this point with a snapped value, so _scale always holds one
    /// of the stops.
    /// </summary>
    private void Apply(double scale)
    {
        // double.Equals treats NaN as equal to itself, unlike the == operator.
        if (scale.Equals(_scale))
        {
            return;
        }

        _scale = scale;
        ScaleChanged?.Invoke(scale);
    }
}
