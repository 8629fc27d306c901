namespace WeltaVio.Core.IPC.Events;

/// <summary>
/// Typed failure codes that flow inside <c>backup.error</c> (and
/// <c>backup.complete</c> with a terminal failure state). Distinct
/// from the HTTP layer's <c>ErrorCode</c> (e.g. <c>DEVICE_BUSY</c>) —
/// that one names the API contract; this one names the backup
/// failure so UI can branch on it and route the operator to a
/// targeted recovery instead of a generic "retry / cancel".
/// </summary>
public enum BackupErrorCode
{
    /// <summary>Unclassified failure. UI must still let the operator
    /// retry or cancel; never treat <c>Unknown</c> as recoverable
    /// silently.</summary>
    Unknown = 0,

    /// <summary>The device was in <c>WillEncrypt</c> when the operator
    /// dismissed the on-device prompt without typing the passcode.
    /// Recovery is "reconnect + run a new snapshot, this time enter
    /// the passcode at the prompt" — distinct from "encryption is
    /// already on" where the user already has the passcode.</summary>
    PasscodeDeclined = 1,

    /// <summary>Device's wire response was malformed when probed
    /// for latest snapshot metadata.</summary>
    SnapshotInvalid = 2,

    /// <summary>Operator-initiated cancel; included so unified
    /// dispatchers can branch on the code without sniffing free
    /// text.</summary>
    Cancelled = 3,

    /// <summary>macOS disk-full error surfaced during export /
    /// extraction / optimisation.</summary>
    DiskFull = 4,

    /// <summary>Probe found <c>WillEncrypt=true</c> and no
    /// passcode was supplied.</summary>
    EncryptionEnabled = 5,
    Encrypted = EncryptionEnabled
}
