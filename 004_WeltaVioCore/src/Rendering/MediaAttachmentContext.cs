namespace WeltaVio.Core.Rendering;

/// <summary>
/// Immutable context for rendering a media attachment (image, video, GIF).
/// </summary>
public sealed record MediaAttachmentContext(
    string? ThumbnailFilePath,
    ThumbnailStatus ThumbnailStatus,
    float DisplayWidth,
    float DisplayHeight,
    bool IsVideo,
    bool IsGif,
    string? FilePath,
    bool IsAvailable,
    string? FormattedDuration,
    double VideoRotation = 0,
    string? FileName = null,
    long FileSize = 0,
    string? HyperlinkTarget = null,
    string? Locator = null,
    bool IsLivePhoto = false,
    bool IsLivePhotoAuto = false,
    bool HasVitality = false,
    int LivePhotoVariation = 0,
    bool ThumbnailSuppressed = false)
{
    /// <summary>
    /// Whether this attachment should auto-replay (GIF or LivePhoto-auto/vitality).
    /// </summary>
    public bool IsAutoReplay => IsGif || (IsLivePhoto && (IsLivePhotoAuto || HasVitality));
}
