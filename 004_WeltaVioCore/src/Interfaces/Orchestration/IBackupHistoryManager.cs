/*
 * DeviceTrigger names the triggers for guarded DeviceState transitions, many under several alias
 * names. IBackupHistoryManager keeps BackupHistoryEntry records per device. From those entries it
 * answers most-recent and last-successful lookups, durations and whether a backup is due. It also
 * updates the newest entry and backfills missing stats.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
namespace WeltaVio.Core.Interfaces.Orchestration;

/// <summary>
/// A device lifecycle trigger driving a guarded <see cref="DeviceState"/> transition.
/// </summary>
public enum DeviceTrigger
{
    /// <summary>
    /// StartBackup is 0 and each following member counts up by one to PasscodeTimeout at 18, so
    /// inserting or reordering members changes the numeric value of every later one.
    /// </summary>
    StartBackup,
    RetryAfterTransientFailure,
    PasscodeRequired,
    UserTrustedDevice,
    BackupProgressing,
    BackupFinalizing,
    BackupCompleted,
    UserCancelledTrust,
    OperationCancelled,
    ErrorOccurred,
    ReturnToIdle,
    ExtractionStarted,
    ExtractionPhaseCompleted,
    AllPhasesCompleted,
    ExtractionCompleted,
    ExtractionFailed,
    StorageOptimizationStarted,
    StorageOptimizationCompleted,
    PasscodeTimeout,

    // Names the service fires or configures for the triggers above
    AttemptBackup = StartBackup, RestartBackup = RetryAfterTransientFailure,
    /// <summary>
    /// BackupProgress equals UserTrustedDevice (3), while BackupStatus equals BackupProgressing
    /// (4).
    /// </summary>
    WaitForPasscode = PasscodeRequired, BackupProgress = UserTrustedDevice,
    BackupStatus = BackupProgressing, BackupComplete = BackupCompleted, Cancel = OperationCancelled,
    /// <summary>
    /// Pause and Cancel share OperationCancelled's value (8), so code receiving the value cannot
    /// tell them apart; Error and DeviceError both equal ErrorOccurred (9).
    /// </summary>
    Pause = OperationCancelled, Error = ErrorOccurred, DeviceError = ErrorOccurred,
    Reset = ReturnToIdle, TransitionToIdle = ReturnToIdle, LocalBackupDetected = ExtractionStarted,
    StartExtraction = ExtractionStarted, TransitionToExtraction = ExtractionStarted,
    ExtractionStageComplete = ExtractionPhaseCompleted,
    /// <summary>
    /// These names and those on the next lines all equal ExtractionPhaseCompleted (12), so a switch
    /// cannot list two of them as separate cases; duplicate case labels fail to compile.
    /// </summary>
    ContactsCompleted = ExtractionPhaseCompleted, ChatsCompleted = ExtractionPhaseCompleted,
    TransitionToComplete = ExtractionPhaseCompleted, PhaseComplete = ExtractionPhaseCompleted,
    Complete = ExtractionPhaseCompleted, OptimizationCompleted = ExtractionPhaseCompleted,
    /// <summary>
    /// TransitionToError and every failure name on the next two lines equal ExtractionFailed (15).
    /// </summary>
    NormalizationComplete = ExtractionPhaseCompleted, TransitionToError = ExtractionFailed,
    DeletionDetectionFailed = ExtractionFailed, Failure = ExtractionFailed,
    OperationFailed = ExtractionFailed, Failed = ExtractionFailed,
    OptimizeStorage = StorageOptimizationStarted, StartOptimization = StorageOptimizationStarted
}

public interface IBackupHistoryManager
{
    void AddEntry(BackupHistoryEntry entry);

    IReadOnlyList<BackupHistoryEntry> GetHistory(Device device);

    BackupHistoryEntry? GetMostRecent(Device device);

    /// <summary>
    /// Like GetMostRecent, this returns a nullable entry, so callers must handle a device with no
    /// matching history.
    /// </summary>
    BackupHistoryEntry? GetMostRecentSuccessful(Device device);

    /// <summary>
    /// Takes the regular backup interval and a separate interval for retrying after a failure.
    /// </summary>
    bool ShouldBackup(Device device, TimeSpan backupInterval, TimeSpan failureRetryInterval);

    /// <summary>
    /// Mutates the device's newest history entry.
    /// </summary>
    void UpdateMostRecent(string? udid, Action<BackupHistoryEntry> updater);

    Task BackfillMissingStatsAsync(CancellationToken cancellationToken = default);

    double? GetLastSuccessfulPreparingDuration(Device device);

    double? GetLastSuccessfulTotalDuration(Device device);
}
