using WeltaVio.Core.Enums;

namespace WeltaVio.Service.Models;

/// <summary>
/// Represents attachment metadata in the WeltaVio database.
/// </summary>
public class Attachment
{
    /// <summary>
    /// Unique attachment identifier.
    /// </summary>
    public required string AttachmentId { get; init; }

    /// <summary>
    /// Message ID this attachment belongs to.
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Relative file path from device backup root.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Original filename.
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// MIME type.
    /// </summary>
    public string? MimeType { get; init; }

    /// <summary>
    /// File size in bytes.
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Whether this attachment was deleted.
    /// </summary>
    public bool IsDeleted { get; init; }

    /// <summary>
    /// When the attachment was deleted.
    /// </summary>
    public DateTime? DeletedAt { get; init; }

    /// <summary>
    /// Record creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Record last update timestamp.
    /// </summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Attachment type classification (Image, Video, Audio, Document, Other).
    /// </summary>
    public AttachmentType AttachmentType { get; init; }

    /// <summary>
    /// Image or video width in pixels.
    /// </summary>
    public int? Width { get; set; }

    /// <summary>
    /// Image or video height in pixels.
    /// </summary>
    public int? Height { get; set; }

    /// <summary>
    /// Rotated width for video (from iOS message.db). Null for images.
    /// </summary>
    public int? RotatedWidth { get; set; }

    /// <summary>
    /// Rotated height for video (from iOS message.db). Null for images.
    /// </summary>
    public int? RotatedHeight { get; set; }

    /// <summary>
    /// Video rotation in degrees (0/90/180/270, from iOS message.db). Null for images.
    /// </summary>
    public int? Rotation { get; set; }

    /// <summary>
    /// Whether this attachment is a sticker.
    /// </summary>
    public bool IsSticker { get; init; }

    /// <summary>
    /// Accessibility description for emoji/sticker images.
    /// </summary>
    public string? EmojiImageShortDescription { get; init; }

    /// <summary>
    /// Apple Uniform Type Identifier (e.g., "public.png", "public.heic").
    /// </summary>
    public string? Uti { get; init; }

    /// <summary>
    /// Whether this attachment is a Live Photo (from attachment.is_live_photo).
    /// </summary>
    public bool IsLivePhoto { get; init; }

    /// <summary>
    /// Whether the Live Photo was automatically captured (from attachment.is_live_photo_auto).
    /// </summary>
    public bool IsLivePhotoAuto { get; init; }

    /// <summary>
    /// Whether this attachment has vitality score metadata (from attachment.has_vitality_score).
    /// </summary>
    public bool HasVitality { get; init; }

    /// <summary>
    /// Live Photo variation type (SingleVideo, MultipleVideo, LivePurpleVideo).
    /// </summary>
    public LivePhotoVariation LivePhotoVariation { get; init; }
}
