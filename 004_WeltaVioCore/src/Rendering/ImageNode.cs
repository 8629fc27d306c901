using WeltaVio.Core.Template;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Resolution status for an <see cref="ImageNode"/>'s image payload.
/// </summary>
public enum ThumbnailStatus
{
    /// <summary>
    /// Zero is the default, so an ImageNode built without an explicit status is treated as
    /// Unavailable.
    /// </summary>
    Unavailable = 0,

    Video = 1,

    /// <summary>
    /// Placeholder pairs with PlaceholderText and the placeholder colors on ImageNode.
    /// </summary>
    Placeholder = 2,
    Ready,
    Pending,
    Failed
}

/// <summary>
/// A block-level image node.
/// </summary>
public sealed record ImageNode(
    byte[] Data,
    float Width,
    float Height,
    string? PlaceholderText = null,
    ImageScaling Scaling = ImageScaling.FitArea,
    bool CircleCrop = false,
    string? HyperlinkTarget = null,
    float CornerRadius = 0f,
    string? PlaceholderBackgroundColor = null,
    string? PlaceholderForegroundColor = null,
    ThumbnailStatus ThumbnailStatus = ThumbnailStatus.Unavailable) : ITemplateNode;
