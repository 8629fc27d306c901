namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Conditional manifest fetch: the stored ETag lets the server answer with no change; an empty etag
/// forces a full download.
/// </summary>
public interface IUpdateFeedClient
{
    /// <param name="manifestUrl">Absolute URL to the release manifest.</param>
    /// <param name="etag">ETag stored from the previous fetch; empty string on first contact.</param>
    Task<UpdateFeedResult> FetchAsync(string manifestUrl, string etag, CancellationToken cancellationToken = default);
}
