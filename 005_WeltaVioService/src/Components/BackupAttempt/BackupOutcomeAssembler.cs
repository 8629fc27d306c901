/*
 * Produces the result object for the two successful endings of a backup attempt, logs the
 * finalize-time report, and checks the backup folder for a late success signal. Both success
 * builders clear the device's version-exchange pin and, over Wi-Fi, mark the device as
 * version-exchange capable. They then log counters from the shared BackupAttemptState and copy
 * transfer totals into the result through ApplyTransferCounters. FinalizeAndReportAsync
 * unregisters the reconnect listener, cancels the heartbeat and drains its watchdogs before
 * logging throughput and the outcome summary. WaitForBackupSuccessIndicatorAsync polls
 * Status.plist and Manifest.db on disk for a finished state written during the current session.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using Netimobiledevice.Plist;
using Netimobiledevice.DeviceLink;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Builds <see cref="BackupResult"/> for terminal outcomes (success / success-after-finished-tail), logs the
/// per-attempt outcome summary at finalize, and polls Status.plist for a late success indicator.
/// </summary>
internal sealed class BackupOutcomeAssembler : ComponentBase, IBackupOutcomeAssembler
{
    private readonly LoggingHelper _log;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly IBackupWatchdogCoordinator _watchdogCoordinator;
    private readonly IWifiTransportResumeHandler _wifiResumeHandler;
    private readonly IBackupAttemptDiagnostics _diagnostics;
    /// <summary>
    /// Read only for its UnmatchedCount in the mid-backup classifier summary logged on the main
    /// success path.
    /// </summary>
    private readonly BackupRulesEngine _rulesEngine;

    public BackupOutcomeAssembler(
        ILogger logger,
        IBackupReconnectSignal reconnectSignal,
        IBackupWatchdogCoordinator watchdogCoordinator,
        IWifiTransportResumeHandler wifiResumeHandler,
        IBackupAttemptDiagnostics diagnostics,
        BackupRulesEngine rulesEngine)
        : base(logger, "BackupOutcome")
    {
        _log = new LoggingHelper(logger, "BackupOutcome");
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _watchdogCoordinator = watchdogCoordinator ?? throw new ArgumentNullException(nameof(watchdogCoordinator));
        _wifiResumeHandler = wifiResumeHandler ?? throw new ArgumentNullException(nameof(wifiResumeHandler));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _rulesEngine = rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine));
    }

    // ─── BackupResult composition ─────────────────────────────────────────────────────────────────────

    public BackupResult BuildMainSuccessResult(
        Device device,
        BackupAttemptState state,
        int attempt,
        string backupPath,
        bool isWifiBackup,
        TimeSpan duration)
    {
        // Successful backup → drop the one-shot version-exchange pin; a Wi-Fi success also marks the
        // device as version-exchange capable.
        _wifiResumeHandler.ClearWifiVersionExchangePin(device.Udid);
        // The pin is cleared for every transport, but the capability mark is added only when the
        // backup ran over Wi-Fi.
        if (isWifiBackup)
        {
            _wifiResumeHandler.MarkWifiVersionExchangeCapable(device.Udid);
        }
        _log.LogInfo(device,
            "Library file-transfer event counters — FileReceiving: {Receiving}, FileReceived: {Received}",
            state.FileReceivingEventCount,
            state.FileReceivedEventCount);
        _log.LogInfo(device,
            "[DIAG] Mid-backup classifier summary — Keep: {KeepCount} files / {KeepBytes} bytes; Stub: {StubCount} files / {StubBytes} bytes; Unmatched: {Unmatched}",
            state.MidFlightKeepCount, state.MidFlightKeepBytes,
            state.MidFlightStubCount, state.MidFlightStubBytes,
            _rulesEngine.UnmatchedCount);
        _diagnostics.LogClassifierRuleFireCounts(device);
        // BuildOutcomeSummary reads this field, so the finalize summary reports Completed only if
        // this runs before FinalizeAndReportAsync.
        state.RecordedOutcome = BackupOutcomeReason.Completed;
        // TotalBytes is the sum of the mid-flight keep and stub byte counters, not the wire
        // counters; for example, 300 keep bytes plus 200 stub bytes logs 500.
        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success TotalBytes={TotalBytes}",
            attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
        return ApplyTransferCounters(new BackupResult
        {
            Success = true,
            Message = "Backup completed successfully",
            BackupPath = backupPath,
            Duration = duration,
            MidBackupBytesSaved = state.MidFlightStubBytes,
            MidBackupFilesStubbed = state.MidFlightStubCount,
            BackupThroughputBytesPerSec = BackupWatchdogCoordinator.ComputeReceiveThroughputBytesPerSec(state),
        }, state);
    }

    /// <summary>
    /// Mutates the given result and returns that same instance. Run-level counters win whenever a
    /// run exists, and the attempt-level counters are used only when none does.
    /// </summary>
    internal static BackupResult ApplyTransferCounters(BackupResult result, BackupAttemptState state)
    {
        var run = state.Run;
        if (run is not null)
        {
            result.WireBytesReceived = run.WireBytesReceived;
            result.WireBytesWritten = run.WireBytesWritten;
            result.WireFilesReceived = run.WireFilesReceived;
            result.BytesReceived = run.RunBytesReceived;
            result.FilesBackedUp = run.RunFilesReceived;
            return result;
        }

        // No run state: fall back to the attempt-level counters.
        var totalReceived = Interlocked.Read(in state.TotalReceivedBytes);
        result.WireBytesReceived = totalReceived;
        // Item3 of the throughput tuple is the written byte count; with no stats recorded it falls
        // back to 0. In this branch the bytes and files figures repeat the wire figures.
        result.WireBytesWritten = state.ThroughputStats?.Item3 ?? 0;
        result.WireFilesReceived = state.FileReceivedEventCount;
        result.BytesReceived = totalReceived;
        result.FilesBackedUp = state.FileReceivedEventCount;
        return result;
    }

    /// <summary>
    /// The order matters: listener removal, heartbeat cancel, and watchdog drain all finish before
    /// anything is logged, so the logged figures come from a state that watchdogs no longer touch.
    /// </summary>
    public async Task FinalizeAndReportAsync(Device device, BackupAttemptState state, CancellationTokenSource heartbeatCts)
    {
        // Stop listening for reconnect signals for this device.
        _reconnectSignal.UnregisterListener(device.Udid);

        // Cancel the heartbeat before draining the watchdogs.
        try { heartbeatCts.Cancel(); } catch { }

        // Each watchdog gets at most WatchdogDrainTimeoutSeconds to dispose, so this await is
        // bounded even if a watchdog hangs.
        await _watchdogCoordinator.DrainStallWatchdogsAsync(device, state, heartbeatCts).ConfigureAwait(false);

        var throughput = state.ThroughputStats;
        // The pattern matches only when the tuple is present, and the log is skipped when both
        // byte counts are zero.
        if (throughput is (var rxBytes, var rxElapsed, var wxBytes, var wxElapsed) &&
            (rxBytes > 0 || wxBytes > 0))
        {
            // Figures are MiB per second, with zero elapsed time giving 0. For example, 209715200
            // receive bytes over 40 s is 200 MB at 5.0 MB/s, and 40 s of receive against 20 s of
            // write gives a ratio of 2.00.
            var rxMbps = rxElapsed.TotalSeconds > 0
                ? (rxBytes / 1024.0 / 1024.0) / rxElapsed.TotalSeconds : 0.0;
            var wxMbps = wxElapsed.TotalSeconds > 0
                ? (wxBytes / 1024.0 / 1024.0) / wxElapsed.TotalSeconds : 0.0;
            var ratio = wxElapsed.TotalSeconds > 0
                ? rxElapsed.TotalSeconds / wxElapsed.TotalSeconds : 0.0;
            _log.LogInfo(device,
                "[THROUGHPUT] Rx: {RxMb:F1} MB in {RxSec:F1}s ({RxMbps:F1} MB/s) | Wx: {WxMb:F1} MB in {WxSec:F1}s ({WxMbps:F1} MB/s) | Rx/Wx ratio: {Ratio:F2}",
                rxBytes / 1024.0 / 1024.0, rxElapsed.TotalSeconds, rxMbps,
                wxBytes / 1024.0 / 1024.0, wxElapsed.TotalSeconds, wxMbps,
                ratio);
        }

        var summary = BuildOutcomeSummary(state);
        _log.LogInfo(device, summary.MessageTemplate, summary.MessageArgs);
    }

    /// <summary>
    /// Duration is measured from state.StartTime to the moment of the call, so it includes the
    /// watchdog drain time when called from finalize.
    /// </summary>
    internal static BackupOutcomeSummary BuildOutcomeSummary(BackupAttemptState state)
        => new(
            state.AttemptNumber,
            state.RecordedOutcome,
            Interlocked.Read(in state.TotalReceivedBytes),
            state.FileReceivedEventCount,
            DateTime.UtcNow - state.StartTime,
            state.RealTransferStarted,
            state.SnapshotReachedFinished);

    public BackupResult BuildCompletedAfterFinishedTailResult(
        Device device,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string backupPath,
        bool isWifiBackup,
        DeviceLinkException trailingFin)
    {
        // Elapsed time comes from the startTime argument rather than state.StartTime.
        var elapsed = DateTime.UtcNow - startTime;
        // The device already reported a finished snapshot, so the trailing device-link error is
        // treated as success.
        _log.LogWarning(device,
            "Device reported SnapshotState=Finished for this {Transport} attempt, then FIN'd the trailing Status.plist handshake read — the backup completed; treating the trailing device-link error as success (#2136). Suppressed error: {Error}",
            isWifiBackup ? "Wi-Fi" : "USB", trailingFin.Message);
        // Same version-exchange pin handling as the main success path.
        _wifiResumeHandler.ClearWifiVersionExchangePin(device.Udid);
        // Same pin handling as BuildMainSuccessResult, so both success paths leave the device in
        // the same version-exchange state.
        if (isWifiBackup) { _wifiResumeHandler.MarkWifiVersionExchangeCapable(device.Udid); }
        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success-after-finished-tail TotalBytes={TotalBytes}",
            attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
        return ApplyTransferCounters(new BackupResult
        {
            Success = true,
            Message = "Backup completed successfully",
            BackupPath = backupPath,
            Duration = elapsed,
            MidBackupBytesSaved = state.MidFlightStubBytes,
            MidBackupFilesStubbed = state.MidFlightStubCount,
            BackupThroughputBytesPerSec = BackupWatchdogCoordinator.ComputeReceiveThroughputBytesPerSec(state),
        }, state);
    }

    // ─── Status.plist success-window poll ──────────────────────────────────────────────────────

    /// <summary>
    /// Polls Status.plist for up to 5 s (10 checks, 500 ms apart) to see whether the device reported
    /// a finished backup after the connection went away. Returns true if success detected.
    /// </summary>
    public async Task<bool> WaitForBackupSuccessIndicatorAsync(
        string statusPlistPath, DateTime sessionStartUtc, Device device)
    {
        // The delay follows every failed check, including the last one, so a poll that never
        // succeeds takes about 5 s in total.
        const int maxAttempts = 10;

        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (BackupStatusIndicatesSuccess(statusPlistPath, sessionStartUtc))
            {
                // A success on the first check is not logged. On a later check the wait is the
                // check index times 500 ms, so success on the fourth check (index 3) logs 1500 ms.
                if (attempt > 0)
                {
                    _log.LogInfo(device, "Status.plist confirmed backup success after {WaitMs}ms post-disconnect wait",
                        attempt * 500);
                }
                return true;
            }

            await Task.Delay(500).ConfigureAwait(false);
        }

        return false;
    }

    private static bool BackupStatusIndicatesSuccess(string statusPlistPath, DateTime sessionStartUtc)
    {
        // Success requires a Manifest.db written during this session and a Status.plist whose
        // BackupState or SnapshotState is "finished".
        try
        {
            // Each check reopens both files from disk, so a Status.plist written between polls is
            // seen on the next check.
            if (!File.Exists(statusPlistPath))
                return false;
            var backupFolder = Path.GetDirectoryName(statusPlistPath);
            if (string.IsNullOrEmpty(backupFolder)) return false;
            var manifestPath = Path.Combine(backupFolder, "Manifest.db");
            if (!File.Exists(manifestPath))
                return false;

            var manifestWriteUtc = File.GetLastWriteTimeUtc(manifestPath);
            // A Manifest.db last written before the session started belongs to an earlier backup,
            // so the Status.plist beside it is not trusted.
            if (manifestWriteUtc < sessionStartUtc)
                return false;

            using var fileStream = File.OpenRead(statusPlistPath);
            var plist = PropertyList.Load(fileStream);

            if (plist is not DictionaryNode dict)
                return false;

            // BackupState is tested before SnapshotState, and either one equal to "finished" is
            // enough. The comparison is ordinal and case-sensitive, and a value that is not a
            // string node does not count.
            if (dict.TryGetValue("BackupState", out var backupStateNode) &&
                backupStateNode is StringNode backupStateNode_str &&
                backupStateNode_str.Value == "finished")
            {
                return true;
            }

            if (dict.TryGetValue("SnapshotState", out var snapshotStateNode) &&
                snapshotStateNode is StringNode snapshotStateNode_str &&
                snapshotStateNode_str.Value == "finished")
            {
                return true;
            }

            return false;
        }
        catch
        {
            // Any I/O or plist parse exception, such as a file still being written, counts as "not
            // yet", so the poll simply tries again.
            return false;
        }
    }
}
