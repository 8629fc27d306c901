namespace WeltaVio.Core.Rendering;

/// <summary>
/// Immutable context for rendering a link preview.
/// </summary>
public sealed record LinkPreviewContext(
    string? Url,
    string? Title,
    string? SiteName,
    string? ThumbnailFilePath,
    bool IsLoading,
    ThumbnailStatus ThumbnailStatus = ThumbnailStatus.Unavailable,
    string? Description = null);
