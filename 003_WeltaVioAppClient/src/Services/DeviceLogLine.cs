namespace WeltaVio.App.Client.Services;

/// <summary>
/// One retained device-log line: when it was captured, its level, and its bounded text.
/// </summary>
internal sealed record DeviceLogLine(
    /// <summary>UTC instant the device logged this line, so newest-first order is recoverable.</summary>
    DateTime TimestampUtc,

    /// <summary>The device log level string (e.g. Information, Warning, Error).</summary>
    string Level,

    /// <summary>The bounded log text, as captured on the device.</summary>
    string Message);
