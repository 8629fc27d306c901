namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Describes the kind of client a status message is sent to.
/// </summary>
public sealed class ClientTypeContext
{
    /// <summary>
    /// True when the client is the web app; false for every other client type.
    /// </summary>
    public bool IsWebAppClient { get; init; }
}
