using System.Text.Json.Serialization;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.Api;

/// <summary>Response payload for accepted client-log submissions.</summary>
public sealed class ClientLogResponse : ResponseBase
{
    /// <summary>
    /// Only meaningful when the base response reports success.
    /// </summary>
    public bool Written { get; set; }
}

/// <remarks>
/// Append a single bounded, textual client-side (browser shell) log line to
/// the desktop diagnostics log. <see cref="Category"/>,
/// <see cref="Message"/>, and <see cref="DeviceUdid"/> are untrusted
/// browser-supplied values that reach file-write and log-sink sinks, so the
/// route producer rejects oversized payloads and control characters before
/// anything queues a write.
/// </remarks>
public sealed class ClientLogRequest
{
    /// <summary>
    /// Maximum accepted length for <see cref="Message"/>. Longer bodies are a
    /// stream-flood / log-amplification attempt, answered with an HTTP 400
    /// bad-request result.
    /// </summary>
    public const int MaxMessageLength = 512;

    /// <summary>
    /// Maximum accepted length for <see cref="Category"/>. Longer categories
    /// are answered with an HTTP 400 bad-request result.
    /// </summary>
    public const int MaxCategoryLength = 64;

    /// <summary>
    /// A request that omits "level" is logged at Information. A level name that is present but
    /// unknown fails deserialization instead of defaulting.
    /// </summary>
    public ClientLogLevel Level { get; set; } = ClientLogLevel.Information;

    /// <summary>Short dotted channel the line is filed under (e.g. <c>web.grid</c>).</summary>
    public string? Category { get; set; }

    /// <summary>The bounded log line. Must be non-empty, single-line text.</summary>
    public string? Message { get; set; }

    /// <summary>
    /// Optional UDID of the device the browser session is viewing. When
    /// present it is validated and scopes the write to that per-device log.
    /// Absent or invalid, the line goes to the main rolling Serilog log.
    /// </summary>
    public string? DeviceUdid { get; set; }
}

/// <summary>
/// Browser-reported log levels. Untrusted client input: a value
/// outside the declared members is a protocol error, not a fallback to
/// <c>Information</c> — explicit mapping in
/// <see cref="ClientLogCategories.ToNLogLevel"/> stays exhaustive so new
/// client values must be added deliberately.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ClientLogLevel>))]
public enum ClientLogLevel
{
    /// <summary>
    /// JsonStringEnumConverter writes and reads these member names. Renaming a member changes the
    /// wire format the browser must send.
    /// </summary>
    Debug,
    Information,
    Warning,
    Error,
    Info = Information, Warn = Warning
}
