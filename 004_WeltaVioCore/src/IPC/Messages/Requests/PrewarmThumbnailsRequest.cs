using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Asks the service to fill the thumbnail cache for a chat's attachments ahead of display.
/// </summary>
[MessageContract(ResponseType = typeof(PrewarmThumbnailsResponse))]
public class PrewarmThumbnailsRequest : DeviceQueryRequest
{
    /// <summary>
    /// required: a prewarm with no chat cannot be built.
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// Format and OrderBy are matched as strings, so their spelling has to agree with what the
    /// handler accepts.
    /// </summary>
    public string Format { get; init; } = "Jpeg";

    /// <summary>
    /// The 400x400 box should match the batch requests' MaxWidth/MaxHeight, since otherwise the
    /// warmed entries sit under different cache keys.
    /// </summary>
    public int MaxWidth { get; init; } = 400;

    public int MaxHeight { get; init; } = 400;

    /// <summary>
    /// Caps how many attachments one call warms; with NewestFirst, the newest 200 are warmed.
    /// </summary>
    public int MaxCount { get; init; } = 200;

    public string OrderBy { get; init; } = "NewestFirst";
}

[MessageContract]
public class PrewarmThumbnailsResponse : ResponseBase
{
}
