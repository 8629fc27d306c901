namespace WeltaVio.App.Client.Services;

/// <summary>
/// Structured outcome of asking the Service for a paired device's capped log stream.
/// Carries the retained lines and whether the capped response was truncated. A
/// not-connected / unreachable / write-only-sink outcome is <see cref="Success"/> <c>false</c>.
/// </summary>
internal sealed record DeviceLogSnapshot(
    /// <summary>True only when the Service returned a read of the device's capped stream.</summary>
    bool Success,

    /// <summary>True when the response hit its bound and older lines were dropped.</summary>
    bool Truncated,

    /// <summary>The retained device log lines, in capture order.</summary>
    IReadOnlyList<DeviceLogLine> Lines);
