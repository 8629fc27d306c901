using System;

namespace WeltaVio.Service.Backup;

/// <summary>
/// Thrown when network (Wi-Fi) backup is attempted while the experimental
/// <c>NetworkBackupEnabled</c> setting is <see langword="false"/>: the device is
/// Wi-Fi/TCP-only and the user hasn't opted in. Thrown by
/// <c>BackupConnectionOpener.OpenForBackupAsync</c>.
/// </summary>
public sealed class NetworkBackupDisabledException : Exception
{
    /// <summary>
    /// Udid is kept apart from the message so callers can attribute the refusal without parsing
    /// text.
    /// </summary>
    public NetworkBackupDisabledException(string udid, string message) : base(message) => Udid = udid;

    public NetworkBackupDisabledException(string udid, string message, Exception innerException)
        : base(message, innerException) => Udid = udid;

    /// <summary>Device UDID whose pairing/backup was refused; surfaced as the attempt's DeviceUdid.</summary>
    public string Udid { get; }
}
