using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Attachment metadata DTO.
/// </summary>
public class AttachmentInfo
{
    /// <summary>
    /// Required, and the key the thumbnail requests use.
    /// </summary>
    public required string AttachmentId { get; init; }
    /// <summary>
    /// May be null. Per-chat callers group by it when it is set.
    /// </summary>
    public string? MessageId { get; init; }

    /// <summary>
    /// Device-relative file path (e.g. "/Library/SMS/Attachments/ab/12/IMG_0001.HEIC")
    /// </summary>
    public string? FilePath { get; init; }

    /// <summary>
    /// MIME type (e.g. "image/heic")
    /// </summary>
    public string? MimeType { get; init; }

    /// <summary>
    /// File name without path or extension (e.g. "IMG_0001")
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// When false, the file is not present, and FileSize is 0 as documented below.
    /// </summary>
    public bool IsAvailable { get; init; }

    /// <summary>
    /// File size in bytes. 0 if not available.
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Image width in pixels as stored. Null when the device recorded no dimensions.
    /// </summary>
    public int? Width { get; init; }

    /// <summary>
    /// Image height in pixels as stored. Null when the device recorded no dimensions — see
    /// <see cref="Width"/>.
    /// </summary>
    public int? Height { get; init; }

    /// <summary>
    /// Image width in pixels after applying <see cref="Rotation"/>. Null when unknown.
    /// </summary>
    public int? RotatedWidth { get; init; }

    /// <summary>
    /// Image height in pixels after applying <see cref="Rotation"/>. Null when unknown.
    /// </summary>
    public int? RotatedHeight { get; init; }

    /// <summary>
    /// Stored orientation in degrees clockwise. Null when the device recorded no orientation.
    /// </summary>
    public int? Rotation { get; init; }

    /// <summary>
    /// True when the attachment belongs to a Live Photo (the still or its motion clip).
    /// </summary>
    public bool IsLivePhoto { get; init; }

    /// <summary>
    /// True when the still of this Live Photo lives in the device's photo library rather than at a
    /// legacy Media-domain path.
    /// </summary>
    public bool IsLivePhotoAuto { get; init; }

    /// <summary>
    /// True when this Live Photo's motion half carries iOS's <c>vitalityScore</c> playback hint.
    /// </summary>
    public bool HasVitality { get; init; }

    /// <summary>
    /// Per-message burst ordinal pairing a Live Photo's motion clip with its still. Zero for
    /// one-shot captures and for every non-Live-Photo attachment.
    /// </summary>
    public int LivePhotoVariation { get; init; }
}
