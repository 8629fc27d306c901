namespace WeltaVio.Core.IPC;

/// <summary>
/// HTTP header and query parameter names used by the IPC layer.
/// </summary>
public static class IpcHeaderNames
{
    /// <summary>
    /// Header identifying which device a request targets. Pre-v6.0 this
    /// could be either a USB UDID or a WiFi UDID (with marker suffix).
    /// </summary>
    public const string DeviceUdid = "X-Device-Udid";

    /// <summary>
    /// Header carrying a per-process connection ID for diagnostic
    /// correlation in logs. Clients generate this; the engine echoes it.
    /// </summary>
    public const string ConnectionId = "X-Connection-Id";

    /// <summary>
    /// Header identifying the client to the engine. Allows the engine
    /// to treat app vs webapp clients differently (e.g. authorisation,
    /// feature gating, log line tagging).
    /// </summary>
    public const string Client = "X-Client";

    /// <summary>
    /// Reserved value for <see cref="Client"/> identifying the
    /// in-browser WebSocket client. Native apps may send their own
    /// values; this is what the webapp page sends.
    /// </summary>
    public const string WebAppClientValue = "webapp";

    /// <summary>
    /// Query-string parameter that carries the client identity to the
    /// engine when the WebSocket API can't accept custom request headers.
    /// Mirrors <see cref="Client"/>. Prefer the header where the client
    /// library supports it; the query-string form is for browser context.
    /// </summary>
    public const string ClientQueryParam = "client";

    /// <summary>
    /// Query-string parameter that carries the target device's UDID.
    /// Mirrors <see cref="DeviceUdid"/>. Same header-vs-query
    /// trade-off as <see cref="ClientQueryParam"/>.
    /// </summary>
    public const string DeviceUdidQueryParam = "udid";
}
