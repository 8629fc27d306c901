using WeltaVio.Core.Text;
using SkiaSharp;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Row of per-message reaction pills; each pill shows an emoji and a count.
/// </summary>
public sealed record ReactionStrip(IReadOnlyList<ReactionPillNode> Pills) : ITemplateNode;

/// <summary>
/// One reaction pill: emoji + count rendered on a background colour, using
/// <see cref="FontSpec"/> for typeface and size.
/// </summary>
public sealed record ReactionPillNode(
    string Emoji,
    int Count,
    string DisplayLabel,
    string BackgroundColor,
    FontSpec Font,
    float? FixedSize = null,
    byte[]? ThumbnailData = null,
    float ThumbnailWidth = 0f,
    float ThumbnailHeight = 0f,
    /// <summary>
    /// Optional border colour of the pill; null when no border is drawn.
    /// </summary>
    string? BorderColor = null,
    /// <summary>
    /// Per-reactor metadata for this pill.
    /// </summary>
    IReadOnlyList<ReactionReactor>? Reactors = null,
    int OwnerSentCount = 0);

/// <summary>
/// One reactor's identity: sender label, caption and the reaction timestamp.
/// </summary>
public sealed record ReactionReactor(
    string SenderName,
    string Caption,
    DateTime UtcTimestamp);
