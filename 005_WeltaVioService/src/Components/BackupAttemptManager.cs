namespace WeltaVio.Service.Components;

/// <summary>
/// Reason a backup attempt ended.
/// </summary>
internal enum BackupOutcomeReason
{
    /// <summary>
    /// These reasons decide how a finished attempt is reported.
    /// </summary>
    DirtyTeardown,
    Completed,
    StallReconnect,
    ResumeExhausted,
    TransientNotReachable,
    Cancelled,
    PasscodeDeclined,
    PasscodeWaitTimeout,
    SnapshotInvalid,
    DiskFull,
    EncryptionEnabled,
    Fatal,
}

/// <summary>
/// Transport a backup attempt runs over.
/// </summary>
internal enum BackupTransport
{
    /// <summary>
    /// Wi-Fi attempts are subject to the version-exchange pin; USB attempts are not.
    /// </summary>
    Usb,
    WiFi,
    Wireless = WiFi,
}
