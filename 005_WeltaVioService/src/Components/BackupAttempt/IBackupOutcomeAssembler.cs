using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using Netimobiledevice.DeviceLink;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Backup-outcome finalization and result shaping seam for a backup attempt.
/// </summary>
internal interface IBackupOutcomeAssembler
{
    /// <summary>
    /// Classifies the main loop's exit and reports the outcome.
    /// </summary>
    Task FinalizeAndReportAsync(Device device, BackupAttemptState state, CancellationTokenSource heartbeatCts);

    /// <summary>
    /// Builds the completion result for a successful backup.
    /// </summary>
    BackupResult BuildMainSuccessResult(Device device, BackupAttemptState state, int attempt, string backupPath, bool isWifiBackup, TimeSpan duration);

    /// <summary>
    /// Builds the success result for a backup whose transfer completed before a trailing connection FIN.
    /// </summary>
    BackupResult BuildCompletedAfterFinishedTailResult(Device device, BackupAttemptState state, DateTime startTime, int attempt, string backupPath, bool isWifiBackup, DeviceLinkException trailingFin);

    /// <summary>
    /// Waits for a success indicator in the backup's <c>Status.plist</c> at or after
    /// <paramref name="sessionStartUtc"/>; returns false when none is found.
    /// </summary>
    Task<bool> WaitForBackupSuccessIndicatorAsync(string statusPlistPath, DateTime sessionStartUtc, Device device);
}
