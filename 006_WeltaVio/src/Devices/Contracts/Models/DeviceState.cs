namespace WeltaVio.Devices.Contracts.Models;

/// <summary>
/// Members are grouped by phase. Backup_ and Extracting_ prefixes separate the two pipelines, so
/// inserting a member mid-list shifts the numeric values of everything after it.
/// </summary>
public enum DeviceState
{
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
    Extracting_Finalizing = Extracting_Complete
}
