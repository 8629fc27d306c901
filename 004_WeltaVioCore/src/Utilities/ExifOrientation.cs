namespace WeltaVio.Core.Utilities;

/// <summary>
/// Maps the standard EXIF orientation tag (1-8) to a clockwise rotation in degrees.
/// Stored orientation is the raw tag; this is the serve-time transform a renderer applies
/// to show the image upright.
/// </summary>
public static class ExifOrientation
{
    /// <summary>
    /// Returns the clockwise rotation in degrees for an EXIF orientation tag, or null when the tag is
    /// absent or outside the known 1-8 domain. Mirrored tags 2/4/5/7 share the rotation of
    /// tags 1/3/6/8 respectively; the mirror itself is ignored.
    /// </summary>
    public static int? ToClockwiseDegrees(
        ushort? exifOrientation)
    {
        // A null tag gives null, unlike tag 1, which gives 0.
        if (exifOrientation is null)
        {
            return null;
        }

        // Tags pair up: 1/2 give 0, 3/4 give 180, 5/6 give 90 and 7/8 give 270. Tag 0 and tags 9
        // and above give null.
        return exifOrientation.Value switch
        {
            1 => 0,
            2 => 0,
            3 => 180,
            4 => 180,
            5 => 90,
            6 => 90,
            7 => 270,
            8 => 270,
            _ => null
        };
    }

    /// <summary>
    /// True when the transform swaps a displayed image's width and height, i.e. for rotations
    /// of 90 or 270 degrees.
    /// </summary>
    public static bool SwapsDimensions(
        int? clockwiseDegrees) =>
        clockwiseDegrees is 90 or 270;
}
