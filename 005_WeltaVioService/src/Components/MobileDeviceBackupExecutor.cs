/*
 * Implements the backup executor by checking each attempt context and handing the whole attempt to
 * one BackupAttemptCoordinator built in the constructor. The constructor rejects missing required
 * dependencies with ArgumentNullException. Optional dependencies pass through as null, except the
 * status plist resetter, which defaults to a new BackupStatusPlistResetter. The constructor also
 * creates a separately named logger for the device backup bridge.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Trust;

namespace WeltaVio.Service.Components;

public class MobileDeviceBackupExecutor : ComponentBase, IBackupExecutor
{
    /// <summary>
    /// Holds all attempt logic. It is created once and shared by every ExecuteBackupAsync call on
    /// this instance.
    /// </summary>
    private readonly BackupAttemptCoordinator _coordinator;

    public MobileDeviceBackupExecutor(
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
        IDeviceChurnDiagnostics churnDiagnostics,
        ILogger<MobileDeviceBackupExecutor> logger,
        ILoggerFactory loggerFactory,
        IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null,
        IBackupStatusPlistResetter? statusPlistResetter = null,
        INotificationService? notifications = null,
        INotificationDeviceNameResolver? nameResolver = null,
        ISnapshotValidator? snapshotValidator = null,
        IDeviceResponsivenessProbe? responsivenessProbe = null)
        : base(logger, "Executor")
    {
        // The factory is checked here because it is used only to build the bridge logger and is
        // not passed to the coordinator.
        if (loggerFactory == null)
            throw new ArgumentNullException(nameof(loggerFactory));

        // The category is a fixed string rather than one derived from a type, so bridge output can
        // be filtered under that name apart from this class's logger.
        var bridgeLogger = loggerFactory.CreateLogger("Netimobiledevice.Backup.Mobilebackup2Service");

        // Arguments must follow the coordinator's parameter order. The null checks run in argument
        // order, so when several are missing, the first in this list is the one reported.
        this._coordinator = new BackupAttemptCoordinator(
            historyManager ?? throw new ArgumentNullException(nameof(historyManager)),
            config ?? throw new ArgumentNullException(nameof(config)),
            rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine)),
            statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster)),
            reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal)),
            npsSemaphoreGuard ?? throw new ArgumentNullException(nameof(npsSemaphoreGuard)),
            connectionOpener ?? throw new ArgumentNullException(nameof(connectionOpener)),
            stateView ?? throw new ArgumentNullException(nameof(stateView)),
            trustRefreshSignal ?? throw new ArgumentNullException(nameof(trustRefreshSignal)),
            backupActivitySignal ?? throw new ArgumentNullException(nameof(backupActivitySignal)),
            sleepBlocker ?? throw new ArgumentNullException(nameof(sleepBlocker)),
            recordStore ?? throw new ArgumentNullException(nameof(recordStore)),
            statusPlistResetter ?? new BackupStatusPlistResetter(logger),
            churnDiagnostics ?? throw new ArgumentNullException(nameof(churnDiagnostics)),
            logger,
            bridgeLogger,
            diskSpaceEvaluator,
            notifications,
            nameResolver,
            snapshotValidator,
            responsivenessProbe);
    }

    /// <summary>
    /// The method is not async, so validation failures throw at call time rather than through the
    /// returned task.
    /// </summary>
    public Task<BackupResult> ExecuteBackupAsync(BackupAttemptContext context, CancellationToken cancellationToken = default)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));
        // A null Device makes the null-conditional yield null, which fails this check with an
        // ArgumentException naming context instead of a NullReferenceException.
        if (string.IsNullOrWhiteSpace(context.Device?.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(context));
        if (string.IsNullOrWhiteSpace(context.BackupPath))
            throw new ArgumentException("Backup path cannot be null or empty", nameof(context));

        // The coordinator's task is returned without awaiting, and the token is passed through
        // unchanged.
        return _coordinator.ExecuteBackupAsync(context, cancellationToken);
    }
}
