/*
 * Runs one device backup attempt and maps every way it can end to a BackupResult.
 * ExecuteBackupAsync sets up cancellation sources, sleep blocking and activity signals, then
 * drives RunBackupWithDeviceLockResumeAsync. That method repeats RunBackupAttemptAsync while the
 * device locks mid-transfer, and each repeat opens a fresh lockdown connection and
 * Mobilebackup2Service on the thread pool. Exceptions that escape are classified by ordered catch
 * filters. Transport drops and reconnect signals go to the USB or Wi-Fi resume handlers, which get
 * a BackupResumeReentry so they can re-enter the same run loop. The shared BackupAttemptState
 * collects passcode, transfer and throughput facts that later filters and the outcome assembler
 * read.
 */
using Microsoft.Extensions.Logging;
using Netimobiledevice.Backup;
using Netimobiledevice.Lockdown;
using Netimobiledevice.DeviceLink;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Components.BackupAttempt;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Trust;

namespace WeltaVio.Service.Components;

/// <summary>
/// Backup attempt execution: opens the backup connection, resumes across a mid-backup device lock, and after a
/// failed transfer races the Status.plist success indicator before handing off to the transient-drop resume in
/// <see cref="UsbTransportResumeHandler"/>. Resume, watchdog, failover and outcome assembly live in the
/// collaborators created (or injected) in the constructor.
/// </summary>
internal sealed class BackupAttemptCoordinator
{
    /// <summary>
    /// Raw logger passed to the default collaborators, the retry strategy and the keep-set builder;
    /// device-tagged lines go through _log instead.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly LoggingHelper _log;
    private readonly ServiceConfiguration _config;
    private readonly BackupRulesEngine _rulesEngine;
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly IBackupHistoryManager _historyManager;
    private readonly IDiskSpaceLevelEvaluator _diskSpaceEvaluator;
    /// <summary>
    /// Semaphore recovery runs on the success paths and in every TerminalFailure, so an attempt
    /// that ends by those routes leaves the semaphore released.
    /// </summary>
    private readonly INpsSemaphoreGuard _npsSemaphoreGuard;
    private readonly IBackupConnectionOpener _connectionOpener;
    private readonly IDeviceStateView _stateView;
    private readonly ITrustRefreshSignal _trustRefreshSignal;
    /// <summary>
    /// NotifyBackupStarted is called before the try block and NotifyBackupEnded in its finally, so
    /// a start that was reported is always paired with an end.
    /// </summary>
    private readonly IBackupActivitySignal _backupActivitySignal;
    private readonly ISleepBlocker _sleepBlocker;
    private readonly IDeviceRecordStore _recordStore;
    private readonly IBackupStatusPlistResetter _statusPlistResetter;
    private readonly IDeviceChurnDiagnostics _churnDiagnostics;
    private readonly ISnapshotValidator _snapshotValidator;
    private readonly IDeviceResponsivenessProbe _responsivenessProbe;
    // Logger handed to Netimobiledevice's backup service.
    private readonly Microsoft.Extensions.Logging.ILogger _netimobiledeviceLogger;
    /// <summary>
    /// Also supplies the static keep-set browse timeout selector that RunBackupAttemptAsync uses
    /// for each run.
    /// </summary>
    private readonly ITransientTransportResumePolicy _resumePolicy;
    // Resume-origin notifier; defaults to a real ReconnectNotifier.
    private readonly IReconnectNotifier _reconnectNotifier;
    private readonly IBackupAttemptDiagnostics _diagnostics;
    private readonly ISnapshotResumeGuard _snapshotResumeGuard;
    private readonly IBackupWatchdogCoordinator _watchdogCoordinator;
    private readonly IUsbmuxRelayFailover _relayFailover;
    /// <summary>
    /// Besides USB drop resumes, this handler answers IsUsbPresent, which decides the transport for
    /// both the attempt as a whole and each run.
    /// </summary>
    private readonly IUsbTransportResumeHandler _usbResumeHandler;
    private readonly IWifiTransportResumeHandler _wifiResumeHandler;
    private readonly IBackupOutcomeAssembler _outcomeAssembler;

    internal const string WifiUnsupportedNeedsUsbMessage =
        "This device needs a USB connection to back up right now — Wi-Fi backup isn't connecting.";

    public BackupAttemptCoordinator(
        IBackupHistoryManager historyManager,
        ServiceConfiguration config,
        BackupRulesEngine rulesEngine,
        IStatusBroadcaster statusBroadcaster,
        IBackupReconnectSignal reconnectSignal,
        INpsSemaphoreGuard npsSemaphoreGuard,
        IBackupConnectionOpener connectionOpener,
        IDeviceStateView stateView,
        ITrustRefreshSignal trustRefreshSignal,
        IBackupActivitySignal backupActivitySignal,
        ISleepBlocker sleepBlocker,
        IDeviceRecordStore recordStore,
        IBackupStatusPlistResetter statusPlistResetter,
        IDeviceChurnDiagnostics churnDiagnostics,
        ILogger logger,
        ILogger netimobiledeviceLogger,
        IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null,
        INotificationService? notifications = null,
        INotificationDeviceNameResolver? nameResolver = null,
        ISnapshotValidator? snapshotValidator = null,
        IDeviceResponsivenessProbe? responsivenessProbe = null,
        ITransientTransportResumePolicy? resumePolicy = null,
        // Resume-origin notifier — defaults to a real ReconnectNotifier, but DI can inject a custom one.
        IReconnectNotifier? reconnectNotifier = null,
        IBackupAttemptDiagnostics? diagnostics = null,
        ISnapshotResumeGuard? snapshotResumeGuard = null,
        IBackupWatchdogCoordinator? watchdogCoordinator = null,
        IUsbmuxRelayFailover? relayFailover = null,
        IUsbTransportResumeHandler? usbResumeHandler = null,
        IWifiTransportResumeHandler? wifiResumeHandler = null,
        IBackupOutcomeAssembler? outcomeAssembler = null)
    {
        // The parameters without defaults are required and throw on null; the optional ones are
        // replaced with default implementations further down.
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _rulesEngine = rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _npsSemaphoreGuard = npsSemaphoreGuard
            ?? throw new ArgumentNullException(nameof(npsSemaphoreGuard));
        _connectionOpener = connectionOpener ?? throw new ArgumentNullException(nameof(connectionOpener));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _trustRefreshSignal = trustRefreshSignal ?? throw new ArgumentNullException(nameof(trustRefreshSignal));
        _backupActivitySignal = backupActivitySignal ?? throw new ArgumentNullException(nameof(backupActivitySignal));
        _sleepBlocker = sleepBlocker ?? throw new ArgumentNullException(nameof(sleepBlocker));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _statusPlistResetter = statusPlistResetter
            ?? throw new ArgumentNullException(nameof(statusPlistResetter));
        _churnDiagnostics = churnDiagnostics ?? throw new ArgumentNullException(nameof(churnDiagnostics));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _log = new LoggingHelper(logger, "BackupCoordinator");
        _netimobiledeviceLogger = netimobiledeviceLogger
            ?? throw new ArgumentNullException(nameof(netimobiledeviceLogger));
        // Stays null when not injected; the snapshot guard and the watchdog receive it as it is.
        _diskSpaceEvaluator = diskSpaceEvaluator;
        // The defaults are built in dependency order: each later collaborator takes fields
        // assigned above it, so moving an assignment up can hand a null field to a constructor.
        _snapshotValidator = snapshotValidator ?? new SnapshotValidator(logger);
        _responsivenessProbe = responsivenessProbe ?? new DeviceResponsivenessProbe(logger);
        _resumePolicy = resumePolicy
            ?? new TransientTransportResumePolicy(logger);
        // notifications and nameResolver are used only by this default; when a notifier is
        // injected they are ignored.
        _reconnectNotifier = reconnectNotifier
            ?? new ReconnectNotifier(logger, notifications, nameResolver);
        _diagnostics = diagnostics
            ?? new BackupAttemptDiagnostics(logger, _rulesEngine, _churnDiagnostics, _config);
        _snapshotResumeGuard = snapshotResumeGuard
            ?? new SnapshotResumeGuard(logger, _snapshotValidator, _statusPlistResetter, _config, _diskSpaceEvaluator);
        _watchdogCoordinator = watchdogCoordinator
            ?? new BackupWatchdogCoordinator(
                logger, _statusBroadcaster, _reconnectSignal, _config, _stateView, _diskSpaceEvaluator);
        _relayFailover = relayFailover
            ?? new UsbmuxRelayFailover(
                logger, _config, _recordStore, _reconnectSignal, _npsSemaphoreGuard, _stateView,
                _watchdogCoordinator);
        _usbResumeHandler = usbResumeHandler
            ?? new UsbTransportResumeHandler(
                logger, _config, _reconnectSignal, _npsSemaphoreGuard, _stateView, _responsivenessProbe,
                _resumePolicy, _watchdogCoordinator);
        // The Wi-Fi handler is built on the USB handler, the relay failover, the notifier, the
        // diagnostics and the watchdog, so all of them must already exist.
        _wifiResumeHandler = wifiResumeHandler
            ?? new WifiTransportResumeHandler(
                logger, _config, _reconnectSignal, _npsSemaphoreGuard, _recordStore, _trustRefreshSignal,
                _stateView, _usbResumeHandler, _relayFailover, _reconnectNotifier, _diagnostics,
                _watchdogCoordinator);
        // The assembler needs the Wi-Fi handler and the watchdog, so it comes last.
        _outcomeAssembler = outcomeAssembler
            ?? new BackupOutcomeAssembler(
                logger, _reconnectSignal, _watchdogCoordinator, _wifiResumeHandler, _diagnostics, _rulesEngine);
    }

    /// <summary>
    /// Runs one backup attempt end to end and turns every way it can end into a
    /// <see cref="BackupResult"/>: success (also after a finished snapshot's trailing FIN), the USB
    /// and Wi-Fi transient-drop resumes, a stall reconnect, cancellation, and the typed refusals
    /// (passcode declined, encryption on, invalid snapshot, full disk). Only the caller's own
    /// cancellation is reported as cancelled; a reconnect signal is a transport drop.
    /// </summary>
    public async Task<BackupResult> ExecuteBackupAsync(BackupAttemptContext ctx, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var device = ctx.Device;
        var backupPath = ctx.BackupPath;
        var attempt = ctx.AttemptNumber;
        var startTime = DateTime.UtcNow;
        // Mutable per-attempt record shared with the event subscriber, the watchdog, the resume
        // handlers and the outcome assembler; catch filters below read its passcode and snapshot
        // flags.
        var state = new BackupAttemptState(startTime, attempt, ctx.Run);
        // The transport is fixed once here for choosing the resume path; each run re-checks USB
        // presence for its own keep-set and probe settings.
        var isWifiBackup = !IsUsbPresent(device.Udid);
        // Built once per attempt so every resume path re-enters the same lock-resume loop and
        // outcome builders.
        var reentry = BuildResumeReentry();
        var retryStrategy = new BackupTransientRetryStrategy(
            _reconnectSignal, _stateView, _config.Backup.ReconnectWindowSeconds, _logger);

        // Handed to the stall heartbeat and to FinalizeAndReportAsync; it is linked to the
        // caller's token, so a caller cancel also stops the heartbeat.
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A stall or reconnect signal cancels this source only, so it reads as a drop, not a cancel.
        using var backupRunCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Disposed only when the method exits, after the finally block, so sleep stays blocked
        // through finalization and reporting.
        using var sleepBlock = _sleepBlocker.Block("backup of " + device.Udid);
        // The reconnect signal cancels backupRunCts for this UDID, which aborts the library call
        // without touching the caller's token.
        _reconnectSignal.RegisterListener(device.Udid, backupRunCts);
        _backupActivitySignal.NotifyBackupStarted(device.Udid);
        _log.LogInfo(device, "[RETRY] BackupAttemptStarted Attempt={Attempt} Transport={Transport} Full={Full}",
            attempt, isWifiBackup ? "WiFi" : "USB", ctx.Options.FullBackup);

        try
        {
            if (_historyManager.GetLastSuccessfulPreparingDuration(device) is { } lastPreparing)
            {
                _log.LogInfo(device, "Last successful backup spent {Seconds:F0}s preparing", lastPreparing);
            }
            // The disk-space check runs before any connection is opened.
            _snapshotResumeGuard.ValidateDiskSpace(backupPath, device);
            await RunBackupWithDeviceLockResumeAsync(ctx, state, heartbeatCts, backupRunCts, cancellationToken)
                .ConfigureAwait(false);
            // Reached only if the run loop returns without throwing.
            _npsSemaphoreGuard.RecoverIfStuck(device);
            return _outcomeAssembler.BuildMainSuccessResult(
                device, state, attempt, backupPath, isWifiBackup, DateTime.UtcNow - startTime);
        }
        catch (OperationCanceledException ex) when (
            !cancellationToken.IsCancellationRequested && _reconnectSignal.ConsumeSignalledFlag(device.Udid))
        {
            _log.LogWarning(device, "[RETRY] Reconnect signalled mid-backup (stall or transport change) — resuming");
            // The Wi-Fi handler gets the cancellation wrapped as an IOException, while the USB
            // path gets the original OperationCanceledException; a null from either falls back to
            // a stall failure.
            var drop = new IOException("Backup transport reconnect signalled", ex);
            return isWifiBackup
                ? await _wifiResumeHandler.HandleWifiTransientTransportDropAsync(
                      ctx, state, startTime, attempt, backupPath, drop, retryStrategy, reentry, cancellationToken)
                      .ConfigureAwait(false) ?? TerminalFailure(device, state, startTime, attempt, backupPath, "stall", drop.Message)
                : await UsbSuccessRaceThenResumeAsync(ctx, state, startTime, attempt, backupPath, ex, reentry,
                      "USB backup completed during the reconnect window ({Duration})", cancellationToken).ConfigureAwait(false)
                  ?? TerminalFailure(device, state, startTime, attempt, backupPath, "stall", drop.Message);
        }
        catch (OperationCanceledException)
        {
            state.RecordedOutcome = BackupOutcomeReason.Cancelled;
            return TerminalFailure(device, state, startTime, attempt, backupPath, "cancelled",
                "Backup cancelled by user", Core.IPC.Events.BackupErrorCode.Cancelled);
        }
        catch (BackupPasscodeDeclinedException ex)
        {
            state.RecordedOutcome = BackupOutcomeReason.PasscodeDeclined;
            return TerminalFailure(device, state, startTime, attempt, backupPath, "passcode-declined",
                ex.Message, Core.IPC.Events.BackupErrorCode.PasscodeDeclined);
        }
        catch (TimeoutException ex) when (!state.PasscodeAccepted && state.PasscodeRequiredFired)
        {
            // The library gave up waiting for the passcode (PasscodeWaitMax).
            state.RecordedOutcome = BackupOutcomeReason.PasscodeWaitTimeout;
            LogBackupException(ex, device, "Passcode was not entered in time");
            return TerminalFailure(device, state, startTime, attempt, backupPath, "passcode-timeout",
                "The passcode wasn't entered in time — start the backup again and enter it on the device.",
                Core.IPC.Events.BackupErrorCode.PasscodeDeclined);
        }
        catch (BackupEncryptionEnabledException ex)
        {
            state.RecordedOutcome = BackupOutcomeReason.EncryptionEnabled;
            return TerminalFailure(device, state, startTime, attempt, backupPath, "encryption-enabled",
                ex.Message, Core.IPC.Events.BackupErrorCode.EncryptionEnabled);
        }
        catch (BackupSnapshotInvalidException ex)
        {
            state.RecordedOutcome = BackupOutcomeReason.SnapshotInvalid;
            return TerminalFailure(device, state, startTime, attempt, backupPath, "snapshot-invalid",
                ex.Message, Core.IPC.Events.BackupErrorCode.SnapshotInvalid);
        }
        catch (IOException ex) when (_snapshotResumeGuard.IsDiskFull(ex))
        {
            state.RecordedOutcome = BackupOutcomeReason.DiskFull;
            // The free-space message is read after the disk-space evaluation; when none is
            // available, the generic text is used.
            _snapshotResumeGuard.FireDiskSpaceEvaluation(backupPath);
            return TerminalFailure(device, state, startTime, attempt, backupPath, "disk-full",
                _snapshotResumeGuard.TryGetFreeSpaceMessage(backupPath) ?? "The backup drive is full.",
                Core.IPC.Events.BackupErrorCode.DiskFull);
        }
        catch (IOException ex) when (BackupTransientRetryStrategy.IsTransientTransportDrop(ex))
        {
            return isWifiBackup
                ? await _wifiResumeHandler.HandleWifiTransientTransportDropAsync(
                      ctx, state, startTime, attempt, backupPath, ex, retryStrategy, reentry, cancellationToken)
                      .ConfigureAwait(false) ?? TerminalFailure(device, state, startTime, attempt, backupPath, "transient", ex.Message)
                : await UsbSuccessRaceThenResumeAsync(ctx, state, startTime, attempt, backupPath, ex, reentry,
                      "USB backup completed despite the transport drop ({Duration})", cancellationToken).ConfigureAwait(false)
                  ?? TerminalFailure(device, state, startTime, attempt, backupPath, "transient", ex.Message);
        }
        catch (DeviceLinkException ex) when (
            BackupConnectionPolicy.ShouldTreatAsCompletedAfterFinishedTail(state.SnapshotReachedFinished, ex))
        {
            return _outcomeAssembler.BuildCompletedAfterFinishedTailResult(
                device, state, startTime, attempt, backupPath, isWifiBackup, ex);
        }
        catch (DeviceLinkException ex) when (isWifiBackup && BackupConnectionPolicy.IsEmptyReplyFin(ex))
        {
            return await _wifiResumeHandler.HandleWifiEmptyReplyFinAsync(
                       ctx, state, startTime, attempt, backupPath, retryStrategy, reentry, cancellationToken)
                       .ConfigureAwait(false)
                   ?? TerminalFailure(device, state, startTime, attempt, backupPath, "fin", ex.Message);
        }
        catch (WiFiDeviceNotReachableException ex)
        {
            // Still a terminal result for this attempt, but IsTransientRetry lets the caller
            // schedule another attempt.
            state.RecordedOutcome = BackupOutcomeReason.TransientNotReachable;
            var result = TerminalFailure(device, state, startTime, attempt, backupPath, "transient-not-reachable", ex.Message);
            result.IsTransientRetry = true;
            return result;
        }
        catch (Exception ex)
        {
            // Catches everything not matched above, including the pair-record
            // InvalidOperationException and a device-lock exception rethrown after the resume cap.
            state.RecordedOutcome = BackupOutcomeReason.Fatal;
            LogBackupException(ex, device, "Backup attempt failed");
            return TerminalFailure(device, state, startTime, attempt, backupPath, "fatal", $"Backup failed: {ex.Message}");
        }
        finally
        {
            // Runs on every exit, after the return value has been computed, so finalization and
            // reporting see the outcome that was recorded.
            _backupActivitySignal.NotifyBackupEnded(device.Udid);
            await _outcomeAssembler.FinalizeAndReportAsync(device, state, heartbeatCts).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asked again on each run, so a device plugged in or removed between runs changes that run's
    /// probe and keep-set settings.
    /// </summary>
    private bool IsUsbPresent(string udid) => _usbResumeHandler.IsUsbPresent(udid);

    /// <summary>
    /// Resume re-entry hooks. Lives here because it needs the private
    /// <see cref="RunBackupWithDeviceLockResumeAsync"/> instance method as its resume target; the
    /// completed-result builder comes from <see cref="BackupOutcomeAssembler"/>.
    /// </summary>
    private BackupResumeReentry BuildResumeReentry() =>
        new(RunResumeAsync: RunBackupWithDeviceLockResumeAsync,
            ClearWifiVersionExchangePin: _wifiResumeHandler.ClearWifiVersionExchangePin,
            MarkWifiVersionExchangeCapable: _wifiResumeHandler.MarkWifiVersionExchangeCapable,
            BuildCompletedAfterFinishedTail: _outcomeAssembler.BuildCompletedAfterFinishedTailResult);

    /// <summary>
    /// Success-race-then-resume: await the success indicator; if it lands in the window resolve Completed,
    /// else run <see cref="UsbTransportResumeHandler.HandleTransientDropAsync"/>.
    /// </summary>
    private async Task<BackupResult> UsbSuccessRaceThenResumeAsync(
        BackupAttemptContext ctx, BackupAttemptState state, DateTime startTime, int attempt, string backupPath,
        Exception ex, BackupResumeReentry reentry, string successLogMessage, CancellationToken cancellationToken)
    {
        var device = ctx.Device;
        // The indicator is Status.plist under backupPath/UDID, judged against the attempt's start
        // time; the wait happens inside the outcome assembler.
        var succeeded = await _outcomeAssembler.WaitForBackupSuccessIndicatorAsync(
            Path.Combine(backupPath, device.Udid, "Status.plist"), state.StartTime, device).ConfigureAwait(false);
        if (succeeded)
        {
            // Duration runs from the attempt start, not from the drop, so it covers the whole
            // attempt.
            var duration = DateTime.UtcNow - startTime;
            _log.LogInfo(device, successLogMessage, duration);
            state.RecordedOutcome = BackupOutcomeReason.Completed;
            // End-of-backup finalization before recovery and the backup-ended log line.
            if (ctx.OnBackupFinalizing is not null) await ctx.OnBackupFinalizing().ConfigureAwait(false);
            _npsSemaphoreGuard.RecoverIfStuck(device);
            // TotalBytes is the sum of kept and stubbed mid-flight bytes; for example 700 kept
            // plus 300 stubbed logs 1000.
            _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success TotalBytes={TotalBytes}",
                attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
            return BackupOutcomeAssembler.ApplyTransferCounters(new BackupResult
            {
                Success = true,
                Message = "Backup completed successfully",
                BackupPath = backupPath,
                Duration = duration
            }, state);
        }
        // Recorded before the handler runs, so a resume that ends without setting its own outcome
        // still reports a stall reconnect.
        state.RecordedOutcome = BackupOutcomeReason.StallReconnect;
        // Status.plist did not report done within the window: run the drop resume as-is.
        var transientResult = await _usbResumeHandler.HandleTransientDropAsync(
            ctx, state, startTime, attempt, backupPath, ex, reentry, cancellationToken).ConfigureAwait(false);
        return transientResult;
    }

    /// <summary>
    /// Common shape for a failed attempt: recover the npsync semaphore (if stuck) and log the
    /// [RETRY] BackupAttemptEnded line.
    /// </summary>
    private BackupResult TerminalFailure(WeltaVio.Devices.Contracts.Models.Device device, BackupAttemptState state,
        DateTime startTime, int attempt, string? backupPath, string endedOutcomeTag, string resultMessage,
        WeltaVio.Core.IPC.Events.BackupErrorCode? errorCode = null)
    {
        // Every terminal path recovers the semaphore first, then logs TotalBytes=0 no matter what
        // was transferred; endedOutcomeTag is placed into the message text, not passed as a
        // template argument.
        _npsSemaphoreGuard.RecoverIfStuck(device);
        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=" + endedOutcomeTag + " TotalBytes=0", attempt);
        // Duration is measured up to this call, and ErrorCode stays null unless the caller gives a
        // typed code.
        return new BackupResult { Success = false, Message = resultMessage, BackupPath = backupPath, Duration = DateTime.UtcNow - startTime, ErrorCode = errorCode };
    }

    /// <summary>
    /// Runs a backup attempt, resuming after a mid-backup device lock (errno 208) up to the configured cap.
    /// </summary>
    private async Task RunBackupWithDeviceLockResumeAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        CancellationTokenSource heartbeatCts,
        CancellationTokenSource backupRunCts,
        CancellationToken cancellationToken,
        bool isResume = false,
        bool validateSnapshot = false)
    {
        // The resume preparation runs once, before the loop; later lock-driven repeats inside the
        // loop repeat neither the integrity gate nor the Status.plist reset.
        if (isResume)
        {
            if (validateSnapshot)
            {
                // A USB reconnect on a resume must NOT silently downgrade the transfer to a full
                // backup — gate the resume on snapshot integrity and surface a loud, actionable terminal.
                _snapshotResumeGuard.GateResumeOnSnapshotIntegrity(
                    ctx.BackupPath, ctx.Device,
                    reason => _log.LogWarning(ctx.Device,
                        "Refusing to resume: snapshot integrity validation failed ({Reason}) — " +
                        "surfacing a loud actionable terminal instead of a silent full backup (#2198 P1-3b)",
                        reason));
            }
            else
            {
                // Without snapshot validation, the resume only resets Status.plist before the run
                // starts again.
                _statusPlistResetter.ResetForResume(ctx.BackupPath, ctx.Device);
            }
        }
        // Counts lock-driven repeats; for example, with MaxDeviceLockResumes set to 3, locks one
        // to three start new runs, and the fourth raises the count to 4 and rethrows, so there are
        // at most four runs in total.
        var resumes = 0;
        while (true)
        {
            // Each iteration starts a new run with its own connection and service, passing the
            // isResume value this call received.
            var task = RunBackupAttemptAsync(ctx, state, heartbeatCts, backupRunCts.Token, cancellationToken, isResume);
            try
            {
                await WaitForBackupTaskWithCleanupAsync(task, cancellationToken, ctx.Device).ConfigureAwait(false);
            }
            catch (DeviceLinkException ex) when (
                BackupConnectionPolicy.IsDeviceLocked(ex) &&
                !cancellationToken.IsCancellationRequested &&
                !backupRunCts.IsCancellationRequested)
            {
                // A lock before any real file transfer means the user declined the passcode prompt.
                if (!BackupConnectionPolicy.ShouldResumeAfterDeviceLock(state.RealTransferStarted))
                {
                    _log.LogWarning(ctx.Device, "Passcode declined on the device (errno 208 before any real file transfer began) — failing immediately instead of resuming.");
                    throw new BackupPasscodeDeclinedException(ex);
                }
                resumes++;
                if (resumes > _config.Backup.MaxDeviceLockResumes)
                {
                    _log.LogWarning(ctx.Device, "Device stayed locked across {Max} resume attempts — abandoning backup", _config.Backup.MaxDeviceLockResumes);
                    // The bare throw keeps the original DeviceLinkException, so the outer filters
                    // can still treat it as a finished-tail completion or report it as fatal.
                    throw;
                }
                _log.LogInfo(ctx.Device, "Mid-backup device lock detected (errno 208) after transfer began; resuming backup (resume {Resume}/{Max}). iOS preserves the snapshot across the lock.", resumes, _config.Backup.MaxDeviceLockResumes);
                continue;
            }
            // Reached when the run completes without a lock; any other exception has already left
            // the loop through the await.
            break;
        }
    }

    /// <summary>
    /// One backup attempt on a dedicated thread-pool work item (Task.Run), so blocking synchronous waits
    /// inside the library can't tie up the caller's context.
    /// </summary>
    private Task RunBackupAttemptAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        CancellationTokenSource heartbeatCts,
        CancellationToken runToken,
        CancellationToken cancellationToken,
        bool isResume = false) =>
        Task.Run(async () =>
        {
            // The connection is opened with the caller's token, not runToken, so a reconnect
            // signal does not interrupt the open.
            using var lockdown = await _connectionOpener.OpenForBackupAsync(ctx.Device.Udid, cancellationToken)
                .ConfigureAwait(false);
            // An unvalidated pair record throws InvalidOperationException, which the outer handler
            // reports as fatal.
            if (!_connectionOpener.CanStartBackup(ctx.Device.Udid, lockdown))
                throw new InvalidOperationException(
                    "Device " + ctx.Device.Udid + " pair record is not validated (never trusted this session); cannot start backup.");
            if (_connectionOpener.IsBackupEncryptionEnabled(ctx.Device.Udid, lockdown))
                throw new BackupEncryptionEnabledException();
            // A USB-absent (Wi-Fi) run gets the transport-specific keep-set browse bound.
            var transportIsWifi = !IsUsbPresent(ctx.Device.Udid);
            // May return null, which means no browse bound; the diagnostic line then prints
            // "none".
            var keepSetBrowseTimeout = TransientTransportResumePolicy.SelectKeepSetBrowseTimeout(
                transportIsWifi, _config.Backup);
            // The keep-set is rebuilt on every run, so a resumed run classifies files against
            // current container UUIDs.
            var keepContainerUuids = await BackupKeepSet.BuildAsync(
                lockdown, _logger, cancellationToken, keepSetBrowseTimeout).ConfigureAwait(false);
            // Dump the applied keep-set as a [DIAG] line.
            _log.LogInfo(ctx.Device,
                "[DIAG] Mid-backup keep-set: {Count} container UUIDs (transport={Transport}, browseBound={Bound})",
                keepContainerUuids.Count, transportIsWifi ? "WiFi" : "USB",
                keepSetBrowseTimeout is { } t ? $"{t.TotalSeconds:F0}s" : "none");

            using var backup = new Mobilebackup2Service(lockdown, _netimobiledeviceLogger);
            // Negative config values are clamped to zero; for example -5 gives a zero wait.
            backup.PasscodeWaitMax = TimeSpan.FromSeconds(Math.Max(0, _config.Backup.PasscodeWaitMaxSec));
            // A path the rules engine classifies as Stub is discarded by the library instead of
            // being written to disk.
            backup.ShouldDiscardFile = devicePath => _rulesEngine.ClassifyDevicePath(devicePath, keepContainerUuids) == RuleDecision.Stub;
            _log.LogInfo(ctx.Device, "[DIAG] Storage optimization — zero-disk-write discard active");
            // Both callbacks are wrapped so that when they fire, the Wi-Fi handler can clear its
            // version-exchange pin for this UDID.
            var onPasscodeRequired = _wifiResumeHandler.WrapWithPinClear(ctx.Device.Udid, ctx.OnPasscodeRequired);
            var onBackupProgressing = _wifiResumeHandler.WrapWithPinClear(ctx.Device.Udid, ctx.OnBackupProgressing);
            // Only a USB-present device gets a usbmuxd presence probe; otherwise it is left unset.
            if (IsUsbPresent(ctx.Device.Udid))
            {
                // The UDID is copied into a local that the probe lambda captures.
                var probeUdid = ctx.Device.Udid;
                backup.PresenceProbe = probeCt => UsbTransportResumeHandler.ProbeUsbmuxPresenceAsync(probeUdid, probeCt);
            }
            // The subscriber feeds library events into state and the context callbacks; it is
            // disposed first when the lambda ends, before the service and the lockdown connection.
            using var events = new BackupEventSubscriber(
                backup, ctx.Device, ctx.Progress, state, keepContainerUuids, cancellationToken,
                ctx.DiskUsageTracker, onPasscodeRequired, ctx.OnPasscodeAccepted, onBackupProgressing,
                ctx.OnBackupFinalizing, _logger, _rulesEngine,
                ctx.OnSnapshotMovingTailStarted);
            // The stall heartbeat starts before the library call, on each run, and shares
            // heartbeatCts across all runs.
            _watchdogCoordinator.StartStallHeartbeat(ctx.Device, ctx.BackupPath, state, heartbeatCts);
            // runToken is the backupRunCts token, so a stall or reconnect signal aborts this call.
            await backup.Backup(ctx.Options.FullBackup, true, false, ctx.BackupPath, isResume, runToken).ConfigureAwait(false);
            // Accumulate the library's throughput tuple across attempts.
            state.ThroughputStats = Accumulate(state.ThroughputStats, backup.LastBackupThroughputStats);
            // Item3 is the Transfer component; nothing is recorded when the run tracker is null.
            if (backup.LastBackupThroughputStats is { } retired) state.Run?.AddBytesWritten(retired.Item3);
        }, runToken);

    /// <summary>
    /// Adds two optional throughput tuples field by field; a null side yields the other. For
    /// example, (100, 10s, 80, 8s) plus (50, 5s, 40, 4s) gives (150, 15s, 120, 12s).
    /// </summary>
    private static (long DataLen, TimeSpan Duration, long Transfer, TimeSpan DataDuration)? Accumulate(
        (long DataLen, TimeSpan Duration, long Transfer, TimeSpan DataDuration)? running,
        (long DataLen, TimeSpan Duration, long Transfer, TimeSpan DataDuration)? attempt)
        => attempt is not { } a ? running
           : running is not { } r ? attempt
           : (r.DataLen + a.DataLen, r.Duration + a.Duration, r.Transfer + a.Transfer, r.DataDuration + a.DataDuration);

    private async Task WaitForBackupTaskWithCleanupAsync(
        Task backupTask,
        CancellationToken cancellationToken,
        WeltaVio.Devices.Contracts.Models.Device device)
    {
        // Once cancellation is requested, the backup task gets only this long to finish its cleanup
        // before it is abandoned, so a hung socket can't starve the thread pool.
        const int CleanupTimeoutSeconds = 5;

        // The timer starts only when the caller's token is cancelled: the registration schedules
        // this source to cancel five seconds later. A reconnect abort does not start it.
        using var cleanupTimeoutCts = new CancellationTokenSource();
        // If the caller's token is already cancelled, the callback runs at once during Register,
        // which starts the five-second timer immediately.
        await using var cleanupRegistration = cancellationToken.Register(() =>
            cleanupTimeoutCts.CancelAfter(TimeSpan.FromSeconds(CleanupTimeoutSeconds)));

        try
        {
            // Linked only to the cleanup timer, not to the caller's token, so the wait lasts
            // through the task's cleanup instead of ending at the moment of cancellation.
            using var waitCts =
                CancellationTokenSource.CreateLinkedTokenSource(cleanupTimeoutCts.Token);
            // If the task finishes within the window, its own outcome, including any exception,
            // propagates unchanged.
            await backupTask.WaitAsync(waitCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested && cleanupTimeoutCts.IsCancellationRequested)
        {
            // Cleanup exceeded the short timeout — dead socket suspected.
            _log.LogWarning(device,
                "Netimobiledevice cleanup timed out after {Seconds}s (dead socket) — " +
                "abandoning background task to prevent thread pool starvation",
                CleanupTimeoutSeconds);
            // The abandoned task keeps running in the background; the new exception carries the
            // caller's token so ExecuteBackupAsync reports the attempt as cancelled.
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private void LogBackupException(Exception exception, WeltaVio.Devices.Contracts.Models.Device device, string message)
    {
        // The message is passed as a template argument, so braces in it are not read as
        // placeholders.
        _log.LogException(exception, device, "{Message}", message);
    }
}
