using Netimobiledevice.Backup;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts;
using WeltaVio.Devices.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Components;

/// <summary>
/// Subscribes to the Mobilebackup2Service events, logs them, classifies received files, feeds the disk usage
/// tracker and reports device progress with an estimated time remaining.
/// </summary>
internal sealed class BackupEventSubscriber : IDisposable
{
    private readonly ILogger _logger;
    private readonly LoggingHelper _log;
    private readonly BackupRulesEngine _rulesEngine;
    private readonly Mobilebackup2Service _mb2;
    private readonly WeltaVio.Devices.Contracts.Models.Device _device;
    private readonly IProgress<BackupProgress>? _progress;
    private readonly BackupAttemptState _state;
    private readonly IReadOnlySet<string> _keepContainerUuids;
    private readonly CancellationToken _cancellationToken;
    private readonly BackupDiskUsageTracker? _diskUsageTracker;
    private readonly Func<Task>? _onPasscodeRequired;
    private readonly Func<Task>? _onPasscodeAccepted;
    private readonly Func<Task>? _onBackupProgressing;
    private readonly Func<Task>? _onBackupFinalizing;
    private readonly Func<Task>? _onSnapshotMovingTailStarted;
    private int _snapshotMovingFired;
    private Timer? _etrHeartbeat;
    // Heartbeat timer that re-drives the ETR estimate between device `Progress` events, so the ETR keeps
    // updating while the device is silent.
    private readonly static TimeSpan EtrHeartbeatInterval = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Staleness floor for ETR extrapolation. If the device hasn't advanced its reported percentage for this
    /// long, CalcEtr returns null.
    /// </summary>
    internal static readonly TimeSpan DevicePctStaleAfter = TimeSpan.FromSeconds(45);
    private int _backupFinished;
    private bool _disposed;

    /// <summary>
    /// Creates an event subscriber for the given Mobilebackup2Service and subscribes to its events.
    /// </summary>
    /// <param name="mb2">The mobilebackup2 service to subscribe to.</param>
    /// <param name="device">The device being backed up.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <param name="state">Shared state for tracking backup progress and passcode status.</param>
    /// <param name="cancellationToken">Token to check if event handling should stop.</param>
    /// <param name="onPasscodeRequired">Callback invoked when passcode is required for backup.</param>
    /// <param name="onPasscodeAccepted">Callback invoked when the backup starts after a passcode was required.</param>
    /// <param name="onBackupProgressing">Callback invoked once on the first FileReceiving event.</param>
    /// <param name="onBackupFinalizing">Callback invoked on the Completed event unless the backup was cancelled or the device disconnected.</param>
    /// <param name="onSnapshotMovingTailStarted">Optional callback fired once on the first Status event whose snapshot state has reached the moving stage.</param>
    public BackupEventSubscriber(
        Mobilebackup2Service mb2,
        WeltaVio.Devices.Contracts.Models.Device device,
        IProgress<BackupProgress>? progress,
        BackupAttemptState state,
        IReadOnlySet<string> keepContainerUuids,
        CancellationToken cancellationToken,
        BackupDiskUsageTracker? diskUsageTracker,
        Func<Task> onPasscodeRequired,
        Func<Task> onPasscodeAccepted,
        Func<Task> onBackupProgressing,
        Func<Task> onBackupFinalizing,
        ILogger logger,
        BackupRulesEngine rulesEngine,
        Func<Task>? onSnapshotMovingTailStarted = null)
    {
        _mb2 = mb2 ?? throw new ArgumentNullException(nameof(mb2));
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _progress = progress;
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _keepContainerUuids = keepContainerUuids ?? throw new ArgumentNullException(nameof(keepContainerUuids));
        _cancellationToken = cancellationToken;
        _diskUsageTracker = diskUsageTracker;
        _onPasscodeRequired = onPasscodeRequired;
        _onPasscodeAccepted = onPasscodeAccepted;
        _onBackupProgressing = onBackupProgressing;
        _onBackupFinalizing = onBackupFinalizing;
        _onSnapshotMovingTailStarted = onSnapshotMovingTailStarted;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _log = new LoggingHelper(logger, "BackupEvents");
        _rulesEngine = rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine));
        Subscribe();
    }

    /// <summary>
    /// Subscribes to all Mobilebackup2Service events.
    /// </summary>
    private void Subscribe()
    {
        _mb2.PasscodeRequiredForBackup += OnPasscodeRequiredForBackup;
        _mb2.Progress += OnProgress;
        _mb2.Status += OnStatus;
        _mb2.Error += OnError;
        _mb2.Started += OnStarted;
        _mb2.Completed += OnCompleted;
        _mb2.FileReceiving += OnFileReceiving;
        _mb2.FileReceived += OnFileReceived;
    }

    /// <summary>
    /// Unsubscribes from all events to prevent memory leaks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        StopEtrHeartbeat();

        _mb2.PasscodeRequiredForBackup -= OnPasscodeRequiredForBackup;
        _mb2.Progress -= OnProgress;
        _mb2.Status -= OnStatus;
        _mb2.Error -= OnError;
        _mb2.Started -= OnStarted;
        _mb2.Completed -= OnCompleted;
        _mb2.FileReceiving -= OnFileReceiving;
        _mb2.FileReceived -= OnFileReceived;
    }

    private async void OnPasscodeRequiredForBackup(object? sender, EventArgs e)
    {
        try
        {
            // Check and set are not atomic, so two overlapping passcode events could both pass
            // this test.
            if (!_state.PasscodeRequiredFired)
            {
                _state.PasscodeRequiredFired = true;
                LogInfo("Passcode required for backup");
                if (_onPasscodeRequired is not null)
                {
                    await _onPasscodeRequired().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled exception in PasscodeRequiredForBackup event handler");
        }
    }

    private void OnProgress(object? sender, ProgressChangedEventArgs args)
    {
        if (_cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Track the device's own reported progress percentage for ETR estimation.
        var dpct = args.ProgressPercentage;
        // The change timestamp moves only when the percentage differs, which is what lets CalcEtr
        // detect a frozen percentage.
        if (dpct != _state.LastDevicePct)
        {
            Interlocked.Exchange(ref _state.LastDevicePctChangeTicks, DateTime.UtcNow.Ticks);
        }
        // Written on every event, including while the transfer gate is closed, so the heartbeat
        // always re-emits the latest value.
        _state.LastDevicePct = dpct;

        // Liveness tracking: recorded for every Progress event, before the transfer gate below.
        Interlocked.Increment(ref _state.ProgressEventCount);
        Interlocked.Exchange(ref _state.LastProgressEventTicks, DateTime.UtcNow.Ticks);

        // Log every distinct device-reported percentage.
        if (dpct != _state.LastLoggedDevicePct)
        {
            _state.LastLoggedDevicePct = dpct;
            var elapsedNow = (DateTime.UtcNow - _state.StartTime).TotalSeconds;
            LogInfo("[PROGRESS-TICK] DevicePct={DevicePct}% Elapsed={ElapsedSec:F1}s Gated={Gated}",
                dpct, elapsedNow, !_state.RealTransferStarted);
        }

        // Progress is only published once the first FileReceiving event has started the real transfer.
        if (!_state.RealTransferStarted)
            return;

        // Device percentages reported before the first FileReceiving are recorded and logged but
        // never published.
        ReportDeviceProgress(dpct);
    }

    private async void OnStatus(object? sender, StatusEventArgs args)
    {
        Interlocked.Increment(ref _state.StatusEventCount);
        Interlocked.Exchange(ref _state.LastStatusEventTicks, DateTime.UtcNow.Ticks);
        LogInfo("[STATUS] {Status}", args.Message);

        var snapshotState = args.Status?.SnapshotState;
        if (snapshotState is not null)
        {
            _state.ObserveSnapshotState(snapshotState.Value);
        }

        // Fires the supplied callback once, on the first Status event whose snapshot state has reached the moving stage.
        if (snapshotState is not null
            && snapshotState.Value >= BackupSnapshotState.SnapshotMoving
            && _onSnapshotMovingTailStarted is not null
            && Interlocked.Exchange(ref _snapshotMovingFired, 1) == 0)
        {
            try
            {
                LogInfo("[STATETIMING] Snapshot-commit tail started (SnapshotState={SnapshotState})",
                    args.Status!.SnapshotState);
                await _onSnapshotMovingTailStarted().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogException(ex, "Unhandled exception signaling snapshot-commit tail start");
            }
        }
    }

    private void OnError(object? sender, ErrorEventArgs args)
    {
        // The exception may be null; the fallbacks keep the log line well-formed.
        Exception? ex = args.GetException();
        LogError("[ERROR] Library error event: {Error} (exceptionType={Type})",
            ex?.Message ?? "(null)", ex?.GetType().Name ?? "(null)");
    }

    private async void OnStarted(object? sender, BackupStartedEventArgs e)
    {
        try
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            LogInfo("Backup started");

            // Accepted is only signalled after a passcode prompt was seen, and only once per
            // attempt.
            if (_state.PasscodeRequiredFired && !_state.PasscodeAccepted)
            {
                _state.PasscodeAccepted = true;
                if (_onPasscodeAccepted is not null)
                {
                    await _onPasscodeAccepted().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled exception in Started event handler");
        }
    }

    private async void OnCompleted(object? sender, BackupResultEventArgs args)
    {
        try
        {
            // A cancelled run returns before StopEtrHeartbeat; the heartbeat then stops itself via
            // the cancellation check or Dispose.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            LogInfo("Backup completed (cancelled: {Cancelled}, disconnected: {Disconnected})",
                args.UserCancelled, args.DeviceDisconnected);

            // Ensure the heartbeat cannot outlive device completion.
            StopEtrHeartbeat();

            // Fire Finalizing on the normal completion path only; cancel/disconnect are handled elsewhere.
            if (!args.UserCancelled && !args.DeviceDisconnected && _onBackupFinalizing is not null)
            {
                await _onBackupFinalizing().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled exception in Completed event handler");
        }
    }

    private async void OnFileReceiving(object? sender, BackupFileEventArgs args)
    {
        try
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The atomic counter makes exactly one event see n == 1, so gate opening and heartbeat
            // start happen once even if events arrive concurrently.
            var n = Interlocked.Increment(ref _state.FileReceivingEventCount);
            Interlocked.Exchange(ref _state.LastFileReceivingTicks, DateTime.UtcNow.Ticks);
            if (n == 1)
            {
                // First FileReceiving: the real transfer has started and progress reporting in OnProgress is unblocked.
                _state.RealTransferStarted = true;
                var elapsed = (DateTime.UtcNow - _state.StartTime).TotalSeconds;
                LogInfo("[PROGRESS-GATE] Real transfer started at Elapsed={ElapsedSec:F1}s — progress reporting unblocked", elapsed);

                // Start ETR heartbeat after transfer starts if not already running.
                StartEtrHeartbeat();

                if (!_state.BackupProgressingFired)
                {
                    _state.BackupProgressingFired = true;
                    if (_onBackupProgressing is not null)
                    {
                        await _onBackupProgressing().ConfigureAwait(false);
                    }
                }
            }

            if (n <= 5)
            {
                // Early-event diagnostic for the first received files.
                LogInfo("[DIAG] FileReceiving #{N}: DevicePath={DevicePath}, LocalPath={LocalPath}",
                    n, DescribeDevicePath(args.File?.DevicePath), args.File?.LocalPath);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled exception in FileReceiving event handler");
        }
    }

    private void OnFileReceived(object? sender, BackupFileEventArgs args)
    {
        if (_cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var count = Interlocked.Increment(ref _state.FileReceivedEventCount);
        Interlocked.Exchange(ref _state.LastFileReceivedTicks, DateTime.UtcNow.Ticks);

        // Classify each received file by its device path and decide whether it is kept or stubbed.
        var logicalPath = args.File?.DevicePath;
        // A missing file record counts as 0 bytes but still counts as a received file.
        var fileSize = args.File?.FileSize ?? 0L;
        Interlocked.Add(ref _state.TotalReceivedBytes, fileSize);

        // Per-file record for run forensics; no-op when no run is attached.
        _state.Run?.RecordFileReceived(logicalPath, fileSize);

        // Files with no device path cannot be classified and are kept.
        var selectionResult = string.IsNullOrEmpty(logicalPath)
            ? new ClassificationResult(RuleDecision.Keep, "(unmatched)")
            : _rulesEngine.ClassifyDevicePathWithRule(logicalPath, _keepContainerUuids);
        // Only a Stub verdict on a real path discards; every other verdict counts toward kept
        // bytes and the disk tracker.
        var isDiscarded = selectionResult.Decision == RuleDecision.Stub && !string.IsNullOrEmpty(logicalPath);

        // Log classification verdicts: a fixed budget of first entries, then each new (rule, prefix) tuple once.
        var pathPrefix = GetPathPrefix(logicalPath);
        var tupleKey = selectionResult.RuleName + "|" + pathPrefix;
        var shouldLog = false;
        // The budget keeps decrementing past zero on every later file; it only needs to stay
        // negative, so after e.g. a budget of 20 the 21st file falls through to the tuple check.
        if (System.Threading.Interlocked.Decrement(ref _state.ClassifyLogBudget) >= 0)
        {
            shouldLog = true;
        }
        else if (_state.ClassifySeenTuples.TryAdd(tupleKey, 0))
        {
            shouldLog = true;
        }
        if (shouldLog)
        {
            LogInfo("[DIAG-CLASSIFY] #{N} Rule={Rule} Decision={Decision} Bytes={Bytes} DevicePath={DevicePath}",
                count, selectionResult.RuleName, selectionResult.Decision, fileSize, DescribeDevicePath(logicalPath));
        }

        if (!isDiscarded)
        {
            Interlocked.Increment(ref _state.MidFlightKeepCount);
            Interlocked.Add(ref _state.MidFlightKeepBytes, fileSize);
            // Keep path: the received bytes stay on disk.
            _diskUsageTracker?.OnFileReceivedFull(fileSize);
            return;
        }

        var discardCount = System.Threading.Interlocked.Increment(ref _state.MidFlightStubCount);
        System.Threading.Interlocked.Add(ref _state.MidFlightStubBytes, fileSize);
        // Stubbed files add nothing to disk usage, so the tracker sees only kept bytes here.
        _diskUsageTracker?.OnFileReceivedStubbed();
        // Sampling so the path mapping can be confirmed without flooding the log:
        //   - first 5: emit at Information
        //   - rest: emit at Debug only (gated by IsEnabled)
        if (discardCount <= 5)
        {
            LogInfo("[DIAG] Mid-backup discarded #{N}: {Path} ({Bytes} bytes)",
                discardCount, DescribeDevicePath(logicalPath), fileSize);
        }
        else if (_logger.IsEnabled(LogLevel.Debug))
        {
            LogDebug("Mid-backup discarded (0 bytes on disk): {Path}", DescribeDevicePath(logicalPath));
        }
    }

    /// <summary>
    /// Builds a privacy-preserving description of a received file path: the domain-bucket prefix in cleartext,
    /// followed by the first 4 bytes of the SHA-256 of the full path as hex, so raw paths are never logged.
    /// </summary>
    /// <param name="devicePath">The file's <c>DevicePath</c> from <c>BackupFileEventArgs</c>, or null.</param>
    /// <returns>Format: &lt;prefix&gt;#&lt;hex&gt;, or "(none)" when the path is null or empty.</returns>
    internal static string DescribeDevicePath(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
        {
            return "(none)";
        }

        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(devicePath));
        // Four hash bytes give eight hex characters: enough to tell paths apart in a log without
        // exposing the raw path.
        var hashPrefix = Convert.ToHexString(hashBytes, 0, 4);

        var classify = GetPathPrefix(devicePath);
        return classify + "#" + hashPrefix;
    }

    /// <summary>
    /// Extracts the domain bucket of a received file path: the logical path (via BackupPathNormalizer)
    /// up to, but not including, its second '/' separator.
    /// </summary>
    private static string GetPathPrefix(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath))
        {
            return "(none)";
        }

        var logical = BackupPathNormalizer.ToLogicalPath(devicePath);
        if (string.IsNullOrEmpty(logical))
        {
            return "(root)";
        }

        // Despite the variable names, the separator searched is '/'.
        var firstBackslash = logical.IndexOf('/');
        if (firstBackslash < 0)
        {
            // Single-segment path.
            return logical;
        }

        var secondBackslash = logical.IndexOf('/', firstBackslash + 1);
        if (secondBackslash >= 0)
        {
            // 2-level prefix is the diagnostic bucket.
            return logical[..secondBackslash];
        }

        return logical;
    }

    /// <summary>
    /// Reports the device's native progress percentage with a best-effort ETR.
    /// </summary>
    private void ReportDeviceProgress(int devicePct, bool forceBroadcast = false)
    {
        var now = DateTime.UtcNow;
        var elapsed = now - _state.StartTime;
        // Before any percentage change the stored ticks may be 0, which gives a very large gap and
        // makes CalcEtr return null as stale.
        var sinceDevicePctChanged = now - new DateTime(Interlocked.Read(ref _state.LastDevicePctChangeTicks), DateTimeKind.Utc);
        var etr = CalcEtr(elapsed, devicePct, sinceDevicePctChanged);
        var progress = new BackupProgress
        {
            Device = _device,
            State = DeviceState.BackingUp,
            PercentComplete = devicePct,
            IsOverallProgress = false,
            BytesProcessed = Interlocked.Read(ref _state.TotalReceivedBytes),
            EstimatedTimeRemaining = etr,
            ForceBroadcast = forceBroadcast
        };

        _progress?.Report(progress);
    }

    /// <summary>
    /// Starts the ETR heartbeat timer, first firing <c>EtrHeartbeatInterval</c> after the call and repeating at
    /// that interval, unless it is already running.
    /// </summary>
    private void StartEtrHeartbeat()
    {
        if (_etrHeartbeat is null)
        {
            // Not synchronized; it is only reached from the first FileReceiving event.
            _etrHeartbeat = new Timer(_ => OnEtrHeartbeat(), null, EtrHeartbeatInterval, EtrHeartbeatInterval);
        }
    }

    private void StopEtrHeartbeat()
    {
        // Set finished flag first so an in-flight OnEtrHeartbeat sees it, then tear the timer down.
        Interlocked.Exchange(ref _backupFinished, 1);
        var timer = Interlocked.Exchange(ref _etrHeartbeat, null);
        // Timer callbacks already queued can still run after Dispose; the flag above makes them
        // return without reporting.
        timer?.Dispose();
    }

    /// <summary>
    /// Re-emits the current <c>LastDevicePct</c> with a freshly computed ETR so the estimate keeps updating
    /// while the device emits no <c>Progress</c> events.
    /// </summary>
    private void OnEtrHeartbeat()
    {
        var cancelled = _disposed || _cancellationToken.IsCancellationRequested;
        var finished = Volatile.Read(ref _backupFinished) != 0;
        if (!ShouldEmitHeartbeat(cancelled, finished, _state.RealTransferStarted, _state.LastDevicePct))
        {
            return;
        }

        // ForceBroadcast lets the unchanged percentage through with its new ETR.
        ReportDeviceProgress(_state.LastDevicePct, forceBroadcast: true);
    }

    /// <summary>
    /// Decides whether an ETR heartbeat tick should emit. Suppressed when cancelled, disposed or finished,
    /// when transfer has not started, or when the device percentage is outside 1–99.
    /// </summary>
    internal static bool ShouldEmitHeartbeat(bool cancelled, bool finished, bool realTransferStarted, int devicePct)
    {
        if (cancelled || finished || !realTransferStarted)
        {
            return false;
        }
        // 0 means nothing to extrapolate and 100 means nothing remains, so neither tick is
        // emitted.
        return devicePct >= 1 && devicePct < 100;
    }

    /// <summary>
    /// Computes ETR from the device-reported progress rate.
    /// </summary>
    /// <param name="elapsed">Total wall-clock time since the backup started.</param>
    /// <param name="devicePct">Device-reported percentage.</param>
    /// <param name="sinceDevicePctChanged">
    /// Time since the device last reported a different percentage. If this meets or exceeds
    /// <see cref="DevicePctStaleAfter"/>, the ETR is suppressed.
    /// </param>
    /// <returns>
    /// The remaining <see cref="TimeSpan"/>, or <c>null</c> when the percentage is outside 1–99, no time has elapsed,
    /// the percentage is stale, or the estimate is not positive.
    /// </returns>
    internal static TimeSpan? CalcEtr(TimeSpan elapsed, double devicePct, TimeSpan sinceDevicePctChanged)
    {
        if (devicePct < 1 || devicePct >= 100 || elapsed.TotalSeconds <= 0)
            return null;

        // Device-progress freeze gate: a percentage that hasn't advanced recently gives no usable ETR.
        if (sinceDevicePctChanged >= DevicePctStaleAfter)
            return null;

        // Rate is taken up to the last percentage change; time spent since then is subtracted from the estimate.
        var elapsedSec = elapsed.TotalSeconds;
        var sinceChangedSec = sinceDevicePctChanged.TotalSeconds;
        // The time when the current percentage was first reported; the rate uses only time up to
        // that point.
        var elapsedAtLastPctChange = elapsedSec - sinceChangedSec;
        if (elapsedAtLastPctChange <= 0)
            return null;

        // E.g. 20% first seen at 100 s gives 5 s per percent; 80 remaining percent is 400 s, less
        // 10 s since the change gives 390 s.
        var rate = elapsedAtLastPctChange / devicePct;
        var remainingSec = rate * (100 - devicePct) - sinceChangedSec;
        // Time spent waiting at the current percentage can exceed the projected remainder; no
        // estimate is reported then rather than zero or negative.
        if (remainingSec <= 0)
            return null;
        return TimeSpan.FromSeconds(remainingSec);
    }

    private void LogInfo(string message, params object?[] args)
    {
        _log.LogInfo(_device, message, args);
    }

    private void LogDebug(string message, params object?[] args)
    {
        _log.LogDebug(_device, message, args);
    }

    private void LogError(string message, params object?[] args)
    {
        _log.LogError(_device, message, args);
    }

    private void LogException(Exception ex, string message, params object?[] args)
    {
        _log.LogException(ex, _device, message, args);
    }

}
