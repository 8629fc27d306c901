/*
 * Lists device activity states as int values. Idle through Error take 0–9, the extraction steps
 * Extracting_Contacts through Extracting_Complete take 10–20, and Paused through Exported take
 * 21–28. Every later member is an alias that reuses one of those values rather than adding a
 * state, so code that stores, compares or switches on a DeviceState sees only those 29 numbers.
 * Where a value has several names, Enum.ToString may print any of them, and Enum.Parse accepts
 * each spelling.
 */
namespace WeltaVio.Devices.Contracts.Models;

public enum DeviceState
{
    /// <summary>
    /// Value 0, so default(DeviceState) and an unset field read as Idle.
    /// </summary>
    Idle,
    Backup_Initializing,
    Backup_WaitingForPasscode,
    Backup_Preparing,
    Backup_InProgress,
    Backup_Finalizing,
    Backup_Complete,
    Backup_OptimizingStorage,
    Cancelled,
    Error,

    // Snapshot Database Extraction States
    Extracting_Contacts,
    Extracting_Chats,
    Extracting_Messages,
    Extracting_Attachments,
    Extracting_LinkPreviewImages,
    Extracting_DeletionDetection,
    Extracting_IndexUpdate,
    Extracting_Validation,
    Extracting_Denormalization,
    Extracting_DatabaseOptimization,
    Extracting_Complete,

    // Range bounds of the extraction block (DeviceActivity.IsBusy)
    Extracting_Initializing = Extracting_Contacts,
    /// <summary>
    /// These two range bounds alias 10 and 20, so a test between them covers all eleven extraction
    /// steps, and any member inserted inside the block joins the range.
    /// </summary>
    Extracting_Finalizing = Extracting_Complete,

    // States no machine state means (appended; the service's state machine configures none of them)
    Paused = Extracting_Complete + 1,
    Unknown,
    DataUsedUp,
    RestoreRequired,
    BackupCancelling,
    Unauthorized,
    Exporting,
    Exported,

    // Names other parts use for the members above
    Passive = Idle,
    BackupInitializing = Backup_Initializing, PreparingBackup = Backup_Initializing,
    Preflight = Backup_Initializing, Resuming = Backup_Initializing, Syncing = Backup_Initializing,
    Connected = Backup_Initializing, DetectingDevice = Backup_Initializing,
    RequestingPairing = Backup_Initializing,
    BackupWaitingForPasscode = Backup_WaitingForPasscode,
    WaitingForPasscode = Backup_WaitingForPasscode, AwaitingPasscode = Backup_WaitingForPasscode,
    BackupPreparing = Backup_Preparing, PreparingDevice = Backup_Preparing,
    Preparing = Backup_Preparing, StartingBackup = Backup_Preparing, Scanning = Backup_Preparing,
    Enumerated = Backup_Preparing,
    BackupInProgress = Backup_InProgress, BackingUpToDestination = Backup_InProgress,
    BackingUp = Backup_InProgress, Backingup = Backup_InProgress, Backup = Backup_InProgress,
    BackupFinalizing = Backup_Finalizing, VerifyingBackup = Backup_Finalizing,
    Verifying = Backup_Finalizing, Finalizing = Backup_Finalizing, Saving = Backup_Finalizing,
    BackupComplete = Backup_Complete, BackupCompleted = Backup_Complete,
    AwaitingExport = Backup_Complete, MessagesExtracted = Backup_Complete,
    ComputingDeltas = Backup_Complete,
    StorageOptimizing = Backup_OptimizingStorage, OptimizingStorage = Backup_OptimizingStorage,
    CopyingVerificationComplete = Backup_OptimizingStorage,
    Canceled = Cancelled, BackupCancelled = Cancelled,
    ExtractingContacts = Extracting_Contacts, ReadingContactsComplete = Extracting_Contacts,
    ExtractingSource = Extracting_Contacts, Extracting = Extracting_Contacts,
    /// <summary>
    /// Pairing equals Extracting_Contacts (10), so it lands inside the extraction range, unlike
    /// RequestingPairing, which equals Backup_Initializing (1).
    /// </summary>
    Pairing = Extracting_Contacts,
    ExtractingChats = Extracting_Chats, ReadingChatsComplete = Extracting_Chats,
    ExtractingMessages = Extracting_Messages, ReadingMessagesComplete = Extracting_Messages,
    ExtractingAttachments = Extracting_Attachments,
    ReadingAttachmentsComplete = Extracting_Attachments,
    ReadingLinkPreviewsComplete = Extracting_LinkPreviewImages,
    ExtractingDeletionDetection = Extracting_DeletionDetection,
    ReadingDeletionsComplete = Extracting_DeletionDetection,
    ExtractingRecovery = Extracting_DeletionDetection,
    ExtractingIndexUpdate = Extracting_IndexUpdate, IndexUpdatingComplete = Extracting_IndexUpdate,
    CleanupDraining = Extracting_IndexUpdate, ExtractingCleanup = Extracting_IndexUpdate,
    ExtractingValidation = Extracting_Validation, ValidatingComplete = Extracting_Validation,
    ExtractingDenormalization = Extracting_Denormalization,
    Denormalizing = Extracting_Denormalization,
    ExtractingDatabaseOptimization = Extracting_DatabaseOptimization,
    DatabaseOptimizingComplete = Extracting_DatabaseOptimization,
    IndexWrite = Extracting_DatabaseOptimization,
    ExtractionComplete = Extracting_Complete, ExtractionCompleted = Extracting_Complete,
    Extracted = Extracting_Complete, FileDbExtracted = Extracting_Complete,
    DeltaMatchingCompleted = Extracting_Complete, ConnectedReady = Extracting_Complete,
    /// <summary>
    /// Transferring, like ConnectedReady, equals Extracting_Complete (20), the upper range bound,
    /// so a range test counts it as extraction.
    /// </summary>
    Transferring = Extracting_Complete
}
