using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Attachment Thumbnail response — <see cref="ThumbnailFilePath"/> is the cached file; null when
/// this attachment has no thumbnail (generation refused, or its format isn't thumbnailable).
/// </summary>
[MessageContract]
public class GetAttachmentThumbnailResponse : ResponseBase
{
    /// <summary>
    /// Null also covers refused generation, so callers must handle a missing thumbnail without
    /// treating it as an error.
    /// </summary>
    public string? ThumbnailFilePath { get; set; }
}
