using System.Globalization;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Builds the inline <c>style</c> string that carries the <c>--img-scale</c>
/// custom property.
/// </summary>
public static class ImageScaleCss
{
    /// <summary>
    /// The CSS custom property a scaled image declares. Part of assembly
    /// <c>WeltaVio.App.Client</c>
    /// </summary>
    public const string VariableName = "--img-scale";

    /// <summary>
    /// Renders <c>--img-scale: 1.5</c> for a scale factor. Culture-invariant, so a comma-decimal
    /// host locale can never produce an invalid value.
    /// </summary>
    /// <remarks>
    /// The input is always passed through <see cref="ImageScaleService.Clamp" />, so a
    /// corrupted value can never emit <c>NaN</c>/<c>Infinity</c> or an out-of-range scale.
    /// </remarks>
    public static string Variable(double scale)
    {
        // Clamping first means NaN or Infinity renders as 1 and 5.0 renders as 2, never as a raw
        // value.
        var clamped = ImageScaleService.Clamp(scale);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{VariableName}: {clamped.ToString("0.####", CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Appends the variable to any incoming inline style.
    /// </summary>
    public static string Combine(string? existing, double scale)
    {
        var variable = Variable(scale);
        // Trailing spaces and semicolons are dropped before appending, so "color: red; " becomes
        // "color: red; --img-scale: 1.5" with no doubled separator.
        return string.IsNullOrWhiteSpace(existing)
            ? variable
            : $"{existing.TrimEnd().TrimEnd(';')}; {variable}";
    }
}
