namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Defaults shared across thumbnail policy.
/// </summary>
internal static class ThumbnailDefaults
{
    /// <summary>
    /// JPEG quality on the 0–100 scale; PNG output ignores it.
    /// </summary>
    public const int JpegQuality = 85;
}
