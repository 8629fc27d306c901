namespace WeltaVio.Core.Constants;

/// <summary>
/// Central registry for all error codes used throughout the WeltaVio.
/// </summary>
public static class ErrorCodes
{
    // General Errors
    public const string InternalError = "INTERNAL_ERROR";
    /// <summary>
    /// These string values are wire-level codes compared by clients. Renaming a value breaks every
    /// consumer that matches on it, even when the constant name stays the same.
    /// </summary>
    public const string InvalidCommand = "INVALID_COMMAND";
    public const string MissingParameter = "MISSING_PARAMETER";
    /// <summary>
    /// Reports a cancelled operation as a code, so a client can tell it apart from a failure.
    /// </summary>
    public const string Cancelled = "CANCELLED";
    public const string NotFound = "NOT_FOUND";

    // Device Operation Errors
    public const string BackupAlreadyInProgress = "BACKUP_ALREADY_IN_PROGRESS";

    // Peri-extraction — a second extraction for the SAME device UDID while one is
    // already running (any single-active-operation exclusion bounce: device extract, device
    // backup, backup cancel, data restore open, DB reset). The older owner's
    // first-started-wins decision and the later request's structured rejection share this code;
    // the UI maps it to its specific in-progress copy.
    public const string DeviceExtractionInProgress = "DEVICE_EXTRACTION_IN_PROGRESS";

    // Per-device recovery fault — the device (or its user-owned store) stopped
    // responding even after pre-stage recovery. Phone-side consequence; DesktopRoutes
    // quarantines the device while the ownership heal resets
    // (CloudCircleProjectionHealthService.TryForceResetDeviceUserBinding).
    public const string DeviceRecovering = "DEVICE_RECOVERING";

    // Precondition Errors
    public const string DeviceNotPaired = "DEVICE_NOT_PAIRED";

    /// <summary>
    /// A general license failure. It is distinct from LicenseFeatureNotAvailable, which carries the
    /// feature id and the user-facing copy.
    /// </summary>
    public const string LicenseInvalid = "LICENSE_INVALID";

    /// <summary>
    /// Entitlement push-gate denial (#6). The feature id rides in
    /// <see cref="WeltaVio.Core.IPC.Messages.ResponseBase.ErrorDetails"/>
    /// and the caller-ready <see cref="Localization.LocalizationKeys.Entitlements.LicenseTierRequired"/>
    /// body rides in <see cref="WeltaVio.Core.IPC.Messages.ResponseBase.UserFacingMessage"/>.
    /// Client clients MUST bounce to the licensing prompt with the supplied
    /// copy verbatim, not a localized synthesized string.
    /// </summary>
    public const string LicenseFeatureNotAvailable = "LICENSE_FEATURE_NOT_AVAILABLE";

    /// <summary>
    /// A request that was understood but whose values were rejected. MissingParameter covers a
    /// parameter that is absent altogether.
    /// </summary>
    public const string ValidationFailed = "VALIDATION_FAILED";

    public const string InvalidOperation = "INVALID_OPERATION";

    // Authentication / authorization
    public const string Unauthenticated = "UNAUTHENTICATED";
    /// <summary>
    /// The caller was identified but not allowed. Unauthenticated covers a caller that was not
    /// identified at all.
    /// </summary>
    public const string AccessDenied = "ACCESS_DENIED";

    /// <summary>
    /// Extract on a transport whose device data cannot be opened up-front (Wi-Fi transport
    /// — mobilebackup2 serves backup PULLS the extractor never uses). The device IS reachable for
    /// backup; the user must reconnect over USB for a message extraction.
    /// </summary>
    public const string DeviceUnreachableReconnectUsb = "DEVICE_UNREACHABLE_RECONNECT_USB";

    /// <summary>
    /// Extract/backup start refused before any iPhone work: the device is not
    /// paired or the pairing record no longer matches this PC. Approving the
    /// Apple Devices trust prompt resolves it.
    /// </summary>
    public const string DeviceTrustRequired = "DEVICE_TRUST_REQUIRED";

    /// <summary>
    /// Wireless (network) backup requires the Network Backup experiment. Distinct from the
    /// legacy Wi-Fi-extract <see cref="DeviceUnreachableReconnectUsb"/> / failed-Wi-Fi-backup
    /// <c>LocalizationKeys.Extraction.WifiBackupFailed</c> paths, which stay active.
    /// </summary>
    public const string NetworkBackupExperimentalDisabled = "NETWORK_BACKUP_EXPERIMENTAL_DISABLED";

    /// <summary>
    /// The device backup is password-protected and no source password is saved. The UI
    /// maps this to a locked prompt and retries the same request carrying a session password.
    /// </summary>
    public const string DeviceBackupEncrypted = "DEVICE_BACKUP_ENCRYPTED";

    /// <summary>Storage-root move refused: target exists, is non-empty, and OverwriteIfExists was not set.</summary>
    public const string StorageRootNotEmpty = "STORAGE_ROOT_NOT_EMPTY";
}
