namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Composes the User-Agent string sent to the update feed.
/// </summary>
public interface IUpdateFeedUserAgent
{
    /// <summary>
    /// User-Agent header value for feed requests.
    /// </summary>
    string Compose();
}
