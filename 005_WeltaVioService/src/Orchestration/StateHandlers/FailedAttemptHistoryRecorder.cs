using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Records failed and cancelled backup attempts in backup history so the failure is
/// visible in the UI instead of being lost when the device reaches Idle.
/// One attempt = one entry.
/// </summary>
public sealed class FailedAttemptHistoryRecorder : ComponentBase, IFailedAttemptHistoryRecorder
{
    private readonly IBackupHistoryManager _historyManager;

    public FailedAttemptHistoryRecorder(IBackupHistoryManager historyManager, ILogger<FailedAttemptHistoryRecorder> logger)
        : base(logger, "FailedAttemptRecorder")
    {
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
    }

    /// <inheritdoc/>
    public void RecordCancelledAttempt(DeviceContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // LastError wins over the generic text, so a cancellation that followed an error keeps
        // that error's reason.
        RecordAttempt(context, context.LastError ?? "Backup cancelled", "cancelled");
    }

    /// <inheritdoc/>
    public void RecordFailedAttempt(DeviceContext context, string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(context);
        RecordAttempt(context, errorMessage, "failed");
    }

    /// <summary>
    /// Appends a failed history entry. Duration, start and end times, type, and
    /// backup-file partial state are derived from whatever the attempt captured.
    /// </summary>
    private void RecordAttempt(DeviceContext context, string fallbackErrorMessage, string attemptKind)
    {
        try
        {
            var device = context.Device;
            var backupResult = context.BackupResult;
            var now = DateTime.UtcNow;
            // Prefer the elapsed time the attempt actually recorded in its backup result.
            // StateEntryTime is the fallback for paths that fire a failure trigger without
            // ever setting a result.
            var duration = backupResult?.Duration ?? (now - context.StateEntryTime);
            var startTime = now - duration;

            var historyEntry = new BackupHistoryEntry
            {
                Device = device,
                StartTime = startTime,
                EndTime = now,
                Success = false,
                // Record the requested backup type.
                Type = context.Options.FullBackup
                    ? BackupType.Full
                    : BackupType.Incremental,
                // Size unknown.
                BackupSizeBytes = 0,
                FilesBackedUp = backupResult?.FilesBackedUp ?? 0,
                ErrorMessage = backupResult?.Message ?? fallbackErrorMessage,
                BackupPath = backupResult?.BackupPath,
                BytesReceived = backupResult?.BytesReceived ?? 0,

                // Wire totals captured by the attempt; zero when it failed before any transfer.
                WireBytesReceived = backupResult?.WireBytesReceived ?? 0,
                WireBytesWritten = backupResult?.WireBytesWritten ?? 0,
                WireFilesReceived = backupResult?.WireFilesReceived ?? 0,
            };

            // One call adds one entry, so calling the recorder twice for the same attempt would
            // produce duplicate history rows.
            _historyManager.AddEntry(historyEntry);

            LogInfo(device,
                "Recorded {AttemptKind} backup attempt in history (Success=false) so auto-backup cooldown does not suppress retry",
                attemptKind);
        }
        catch (Exception ex)
        {
            // Recording the attempt is best-effort — a history write failure must
            // not block the transition back to Idle.
            LogException(ex, context.Device, "Failed to record {AttemptKind} backup attempt in history", attemptKind);
        }
    }

    /// <summary>
    /// Display delay between the completed <c>Cancelled</c> step and the transition back
    /// to Idle, so the sequence is always visible.
    /// </summary>
    public static readonly TimeSpan CancelledDisplayDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Display delay after a completed extraction before returning to Idle, so the
    /// success of the logs is always visible to the user.
    /// </summary>
    public static readonly TimeSpan ExtractionCompleteDisplayDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Display delay between the <c>Backup_Failed</c> step and the transition back to
    /// Idle, so users can read the failure reason before the UI clears.
    /// </summary>
    public static readonly TimeSpan ErrorDisplayDelay = TimeSpan.FromSeconds(10);
}
