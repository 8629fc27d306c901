using Netimobiledevice.DeviceLink;
using WeltaVio.Core.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// The USB transient-drop resume loop: after a mid-backup USB drop, wait for the device to
/// come back on usbmuxd, wait out a wedged lockdown, and resume the backup incrementally on a fresh
/// connection. Resumes continue while they make progress, up to the no-progress budget and the
/// hard cap; an unrecovered drop ends in the actionable terminal result.
/// </summary>
internal sealed partial class UsbTransportResumeHandler
{
    public async Task<BackupResult?> HandleTransientDropAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string backupPath,
        Exception initialException,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken)
    {
        var device = ctx.Device;
        var noProgressBudget = _policy.NoProgressBudget(_config.Backup);
        var hardCap = _policy.HardCap(_config.Backup);
        var totalResumes = 0;
        var consecutiveNoProgress = 0;

        _log.LogWarning(device,
            "[RETRY] USB transient drop mid-backup (\"{Reason}\"); resuming incrementally (no-progress budget {Budget}, hard cap {HardCap})",
            initialException.Message, noProgressBudget, hardCap);

        while (true)
        {
            switch (TransientTransportResumePolicy.DecideUsbResumeContinuation(
                        totalResumes, consecutiveNoProgress, noProgressBudget, hardCap))
            {
                case TransientTransportResumePolicy.UsbResumeContinuation.NoProgressBudgetExhausted:
                    return UsbResumeTerminal(device, state, startTime, attempt, backupPath, "no-progress");
                case TransientTransportResumePolicy.UsbResumeContinuation.HardCapReached:
                    return UsbResumeTerminal(device, state, startTime, attempt, backupPath, "hard-cap");
            }

            try
            {
                await Task.Delay(UsbTransientResumeBackoff, cancellationToken).ConfigureAwait(false);

                // Only a definitive "not listed" waits for usbmuxd to re-add the device.
                if (!await ProbeUsbmuxPresenceAsync(device.Udid, cancellationToken).ConfigureAwait(false))
                {
                    var readdMs = await WaitForUsbmuxReaddAsync(
                        device.Udid, _config.Backup.ReconnectWindowSeconds, cancellationToken).ConfigureAwait(false);
                    if (readdMs is null)
                    {
                        return UsbResumeTerminal(device, state, startTime, attempt, backupPath, "not-readded");
                    }
                    _log.LogInfo(device, "[RETRY] Device re-added by usbmuxd after {LatencyMs}ms", readdMs);
                }

                var verdict = await ProbeUntilReadyOrGoneAsync(
                    ct => _responsivenessProbe.ProbeAsync(device.Udid, ct),
                    TransientTransportResumePolicy.LockdownWedgedBackoffFor,
                    TransientTransportResumePolicy.LockdownWedgedMaxProbes,
                    (probe, delay, ct) =>
                    {
                        _log.LogInfo(device, "[RETRY] Lockdown wedged after the drop; re-probe {Probe} in {Delay}", probe, delay);
                        return Task.Delay(delay, ct);
                    },
                    cancellationToken).ConfigureAwait(false);
                if (verdict != DeviceResponsivenessVerdict.Ready)
                {
                    return UsbResumeTerminal(device, state, startTime, attempt, backupPath,
                        verdict == DeviceResponsivenessVerdict.Gone ? "gone" : "wedged");
                }
            }
            catch (OperationCanceledException)
            {
                return Cancelled(device, state, startTime, backupPath);
            }

            totalResumes++;
            var bytesBefore = Interlocked.Read(in state.TotalReceivedBytes);
            var filesBefore = Volatile.Read(ref state.FileReceivedEventCount);
            _log.LogInfo(device, "[RETRY] USB resume {Resume}/{HardCap} on a fresh connection (incremental — resumes from snapshot)",
                totalResumes, hardCap);

            using var resumeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using var reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _reconnectSignal.RegisterListener(device.Udid, reconnectCts);
            try
            {
                // A USB resume validates the snapshot first: a broken one must not turn into a silent full backup.
                await reentry.RunResumeAsync(ctx, state, resumeCts, reconnectCts, cancellationToken, true, true)
                    .ConfigureAwait(false);
                state.RecordedOutcome = BackupOutcomeReason.Completed;
                _npsSemaphoreGuard.RecoverIfStuck(device);
                _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success-after-usb-resume TotalBytes={TotalBytes}",
                    attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
                return BackupOutcomeAssembler.ApplyTransferCounters(new BackupResult
                {
                    Success = true,
                    Message = "Backup completed successfully",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime,
                    MidBackupBytesSaved = state.MidFlightStubBytes,
                    MidBackupFilesStubbed = state.MidFlightStubCount
                }, state);
            }
            catch (DeviceLinkException fin) when (
                BackupConnectionPolicy.ShouldTreatAsCompletedAfterFinishedTail(state.SnapshotReachedFinished, fin))
            {
                return reentry.BuildCompletedAfterFinishedTail(device, state, startTime, attempt, backupPath, false, fin);
            }
            catch (Exception ex) when (IsAnotherDrop(ex, device.Udid, cancellationToken))
            {
                consecutiveNoProgress = TransientTransportResumePolicy.MadeForwardProgress(
                    bytesBefore, Interlocked.Read(in state.TotalReceivedBytes),
                    filesBefore, Volatile.Read(ref state.FileReceivedEventCount))
                    ? 0
                    : consecutiveNoProgress + 1;
                _log.LogWarning(device, "[RETRY] USB resume {Resume} dropped again (\"{Reason}\"); {NoProgress} consecutive without progress",
                    totalResumes, ex.Message, consecutiveNoProgress);
            }
            catch (OperationCanceledException)
            {
                return Cancelled(device, state, startTime, backupPath);
            }
            catch (BackupSnapshotInvalidException invalid)
            {
                state.RecordedOutcome = BackupOutcomeReason.SnapshotInvalid;
                _npsSemaphoreGuard.RecoverIfStuck(device);
                return new BackupResult
                {
                    Success = false,
                    Message = invalid.Message,
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime,
                    ErrorCode = WeltaVio.Core.IPC.Events.BackupErrorCode.SnapshotInvalid
                };
            }
            finally
            {
                _reconnectSignal.UnregisterListener(device.Udid);
                try { resumeCts.Cancel(); } catch { }
                await _watchdogCoordinator.DrainStallWatchdogsAsync(device, state, resumeCts).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A resume that failed the same way as the first drop: a transport drop, or a stall/reconnect
    /// signal while the caller's own token is still live.
    /// </summary>
    private bool IsAnotherDrop(Exception ex, string udid, CancellationToken cancellationToken) => ex switch
    {
        IOException io => BackupTransientRetryStrategy.IsTransientTransportDrop(io),
        OperationCanceledException => !cancellationToken.IsCancellationRequested && _reconnectSignal.ConsumeSignalledFlag(udid),
        _ => false,
    };

    private BackupResult Cancelled(WeltaVio.Devices.Contracts.Models.Device device, BackupAttemptState state, DateTime startTime, string backupPath)
    {
        state.RecordedOutcome = BackupOutcomeReason.Cancelled;
        _npsSemaphoreGuard.RecoverIfStuck(device);
        return new BackupResult
        {
            Success = false,
            Message = "Backup cancelled by user",
            BackupPath = backupPath,
            Duration = DateTime.UtcNow - startTime,
            ErrorCode = WeltaVio.Core.IPC.Events.BackupErrorCode.Cancelled
        };
    }
}
