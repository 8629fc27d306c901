using System.Diagnostics.CodeAnalysis;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Guards a resumed backup against a bad saved snapshot and a full or nearly full backup drive, and
/// reports free space for operator messages.
/// </summary>
internal sealed class SnapshotResumeGuard : ComponentBase, ISnapshotResumeGuard
{
    /// <summary>
    /// HRESULT form of ERROR_DISK_FULL; unchecked because the value exceeds int.MaxValue as a
    /// literal.
    /// </summary>
    private const int ErrorDiskFullHResult = unchecked((int)0x80070070);

    private readonly ILogger _logger;
    private readonly LoggingHelper _log;
    private readonly ISnapshotValidator _snapshotValidator;
    private readonly IBackupStatusPlistResetter _statusPlistResetter;
    /// <summary>
    /// Optional: when absent, FireDiskSpaceEvaluation does nothing and disk refusals still throw.
    /// </summary>
    private readonly IDiskSpaceLevelEvaluator? _diskSpaceEvaluator;
    private readonly ServiceConfiguration _config;

    public SnapshotResumeGuard(
        ILogger logger,
        ISnapshotValidator snapshotValidator,
        IBackupStatusPlistResetter statusPlistResetter,
        ServiceConfiguration config,
        IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null)
        : base(logger, "SnapshotResumeGuard")
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _log = new LoggingHelper(logger, nameof(SnapshotResumeGuard));
        _snapshotValidator = snapshotValidator ?? throw new ArgumentNullException(nameof(snapshotValidator));
        _statusPlistResetter = statusPlistResetter ?? throw new ArgumentNullException(nameof(statusPlistResetter));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _diskSpaceEvaluator = diskSpaceEvaluator;
    }

    /// <summary>
    /// The exact refusal-before-any-send ordering as a static: validate the on-disk snapshot FIRST —
    /// on failure report the refusal and throw — and ONLY when it validates, reset the
    /// Status.plist for the resume. The instance GateResumeOnSnapshotIntegrity below is a one-line
    /// delegate to this over the injected validator/resetter.
    /// </summary>
    internal static void GateResumeOnSnapshotIntegrity(
        ISnapshotValidator validator,
        IBackupStatusPlistResetter statusPlistResetter,
        string backupPath,
        Device device,
        Action<string> logRefusal)
    {
        // Validation must come before the reset, so an invalid snapshot is refused with its
        // Status.plist untouched.
        var refusedSnapshot = validator.Validate(backupPath, device.Udid);
        if (!refusedSnapshot.IsValid)
        {
            // A null reason is logged as "unknown", while the exception still receives the null
            // reason.
            logRefusal(refusedSnapshot.Reason ?? "unknown");
            throw new BackupSnapshotInvalidException(refusedSnapshot.Reason);
        }

        // Reached only after the snapshot validated.
        statusPlistResetter.ResetForResume(backupPath, device);
    }

    public void GateResumeOnSnapshotIntegrity(
        string backupPath, Device device, Action<string> logRefusal) =>
        GateResumeOnSnapshotIntegrity(_snapshotValidator, _statusPlistResetter, backupPath, device, logRefusal);

    public void ValidateDiskSpace(string backupPath, Device device)
    {
        try
        {
            // GetPathRoot returns null for a null path; falling back to the path itself lets
            // DriveInfo report the failure, which the general catch below logs.
            var pathRoot = Path.GetPathRoot(backupPath) ?? backupPath;
            var driveInfo = new DriveInfo(pathRoot);
            var availableBytes = driveInfo.AvailableFreeSpace;
            var blockBytes = _config.Backup.DiskSpaceThresholds.BlockBytes;

            // Strictly below: exactly BlockBytes free passes.
            if (availableBytes < blockBytes)
            {
                _log.LogWarning(device,
                    "Disk space below block threshold: {AvailableBytes} bytes available, {BlockBytes} bytes minimum required",
                    availableBytes, blockBytes);

                // Runs before the throw so the dashboard learns of the low-space state even though
                // this backup is refused.
                FireDiskSpaceEvaluation(backupPath);

                throw new InvalidOperationException(
                    $"Insufficient disk space for backup: " +
                    $"{DiskSpaceLevelEvaluator.FormatBytes(availableBytes)} available, " +
                    $"{DiskSpaceLevelEvaluator.FormatBytes(blockBytes)} minimum required. " +
                    $"Free up disk space and try again.");
            }

            _log.LogDebug(device,
                "Disk space check passed: {AvailableBytes} bytes available (block threshold: {BlockBytes} bytes)",
                availableBytes, blockBytes);
        }
        catch (InvalidOperationException)
        {
            // Must precede the general catch, or the refusal would be swallowed as a failed check
            // and the backup would run on a full disk.
            throw; // Disk-space refusal — let it propagate.
        }
        catch (Exception ex)
        {
            // Non-fatal: if we can't check disk space, log and continue
            _log.LogWarning(device, "Could not verify disk space: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// True when <paramref name="ex"/> (or an inner exception) carries
    /// ERROR_DISK_FULL (0x80070070).
    /// </summary>
    public bool IsDiskFull(System.IO.IOException ex)
    {
        // Walks the whole InnerException chain, because the disk-full error may be wrapped by
        // outer exceptions that carry other HRESULTs.
        for (Exception? ex2 = ex; ex2 != null; ex2 = ex2.InnerException)
        {
            if (ex2 is IOException io && io.HResult == ErrorDiskFullHResult)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fire-and-forget disk space evaluation, so dashboards see the transition immediately
    /// instead of waiting for the next periodic evaluation tick.
    /// </summary>
    public void FireDiskSpaceEvaluation(string backupPath)
    {
        if (_diskSpaceEvaluator == null)
            return;

        // Deliberately not awaited: the caller never waits for the evaluation, so any failure must
        // be caught inside the task.
        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None lets the evaluation finish even if the backup that
                // triggered it is cancelled.
                await _diskSpaceEvaluator.EvaluateAsync(backupPath, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("[DiskSpace] Mid-backup evaluation failed: {Error}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Free bytes on the drive at <paramref name="backupPath"/> as an operator-facing phrase, or
    /// null when the drive is not ready or cannot be read.
    /// </summary>
    public string? TryGetFreeSpaceMessage(string backupPath)
    {
        try
        {
            var pathRoot = Path.GetPathRoot(backupPath) ?? backupPath;
            var driveInfo = new DriveInfo(pathRoot);
            return driveInfo.IsReady
                ? $"The backup drive ({pathRoot.TrimEnd(Path.DirectorySeparatorChar)}) has " +
                  $"{DiskSpaceLevelEvaluator.FormatBytes(driveInfo.AvailableFreeSpace)} free."
                : null;
        }
        catch
        {
            // Any failure, including an invalid path, yields null rather than an exception, since
            // the message is only informational.
            return null;
        }
    }
}
