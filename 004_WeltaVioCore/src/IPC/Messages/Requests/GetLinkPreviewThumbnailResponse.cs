using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Link Preview Thumbnail response — <see cref="FilePath"/> is the cached thumbnail; it is a
/// <em>render</em>, not the verbatim content. <see cref="Status"/> reports whether a thumbnail is
/// available.
/// </summary>
[MessageContract]
public class GetLinkPreviewThumbnailResponse : ResponseBase
{
    /// <summary>
    /// A resized render, not the original image. It is null unless Status reports a thumbnail.
    /// </summary>
    public string? FilePath { get; init; }
    public string? Status { get; init; }
}
