using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Contact Photo Thumbnail response. <see cref="FilePath"/> is the cached
/// file; <see cref="Status"/> mirrors <see cref="ChatDto.ContactPhotoStatus"/>.
/// </summary>
[MessageContract]
public class GetContactPhotoThumbnailResponse : ResponseBase
{
    /// <summary>
    /// A null FilePath goes with a Status that explains why no thumbnail exists.
    /// </summary>
    public string? FilePath { get; init; }
    /// <summary>
    /// Uses the same values as ChatDto.ContactPhotoStatus.
    /// </summary>
    public string? Status { get; init; }
}
