/*
 * Parses a text setting of the form WIDTHxHEIGHT@ZOOM into a window size and zoom, or returns null
 * when the setting is blank or "0". ResolveFromEnvironment passes the raw setting value to
 * Resolve. Resolve splits off the zoom part first, then splits the rest at the first 'x'. Any part
 * that is unparsable, not finite, non-positive or missing falls back to its default instead of
 * failing.
 */
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// The Windowed-mode size read from the screenshot-mode setting
/// (<see cref="ScreenshotWindowSize.RawValue"/>).
/// </summary>
public static class ScreenshotModeWindowSize
{
    public const double DefaultWidth = 1920;
    public const double DefaultHeight = 1080;

    /// <summary>
    /// Zoom applied when none is given, clamped to <see cref="MinZoom"/>..<see cref="MaxZoom"/>.
    /// </summary>
    public const double DefaultZoom = 1.5;
    public const double MinZoom = 0.25;
    public const double MaxZoom = 5;

    public readonly record struct Size(double Width, double Height, double Zoom);

    public static Size? ResolveFromEnvironment() => Resolve(ScreenshotWindowSize.RawValue());

    public static Size? Resolve(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var trimmed = rawValue.Trim();
        if (trimmed == "0")
        {
            return null;
        }

        var zoom = DefaultZoom;
        var zoomSeparator = trimmed.IndexOf('@', StringComparison.Ordinal);
        if (zoomSeparator >= 0)
        {
            // A zoom that fails to parse or is zero or negative keeps DefaultZoom. Other zooms are
            // clamped, so "@10" becomes 5 and "@0.1" becomes 0.25.
            if (TryParseDouble(trimmed[(zoomSeparator + 1)..], out var parsedZoom) && parsedZoom > 0)
            {
                zoom = Math.Clamp(parsedZoom, MinZoom, MaxZoom);
            }

            trimmed = trimmed[..zoomSeparator].Trim();
        }

        // This is reached for input such as "@2", which yields 1920 by 1080 at zoom 2.
        if (trimmed.Length == 0)
        {
            return new Size(DefaultWidth, DefaultHeight, zoom);
        }

        var sizeSeparator = trimmed.IndexOf('x', StringComparison.OrdinalIgnoreCase);
        // A separator > 0 rejects a leading 'x', and the match ignores case, so "1280X720" gives
        // 1280 by 720. Input such as "1280x-5" or "abc" falls back to 1920 by 1080 with the chosen
        // zoom.
        if (sizeSeparator > 0 &&
            TryParseDouble(trimmed[..sizeSeparator], out var width) &&
            TryParseDouble(trimmed[(sizeSeparator + 1)..], out var height) &&
            width > 0 && height > 0)
        {
            return new Size(width, height, zoom);
        }

        return new Size(DefaultWidth, DefaultHeight, zoom);
    }

    private static bool TryParseDouble(string text, out double value) =>
        double.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value) &&
        double.IsFinite(value);
}
