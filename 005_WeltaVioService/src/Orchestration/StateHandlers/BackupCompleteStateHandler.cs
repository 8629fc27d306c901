/*
 * Handles a device entering the Complete state by running four steps in sequence: it signals that
 * the backup completed, cleans up the snapshot directory, records the run in backup history, and
 * then runs change analysis. Each step is awaited before the next begins, so change analysis sees
 * the history entry already written. Nothing here catches exceptions, so a failure in the signal,
 * the cleanup or the analysis reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handler for backup complete events
/// </summary>
public sealed class BackupCompleteStateHandler : StateHandlerBase
{
    internal const string EventType = "BackupComplete";

    private readonly BackupHistoryRecorder _historyRecorder;
    private readonly ChangeAnalyzer _changeAnalyzer;
    private readonly IosTableInitializer _iosTableInitializer;
    private readonly WeltaVio.Core.Interfaces.Devices.IDeviceStateBackupSignal _backupSignal;

    public BackupCompleteStateHandler(BackupHistoryRecorder historyRecorder, ChangeAnalyzer changeAnalyzer, IosTableInitializer iosTableInitializer, WeltaVio.Core.Interfaces.Devices.IDeviceStateBackupSignal backupSignal, Microsoft.Extensions.Logging.ILogger<BackupCompleteStateHandler> logger) : base(logger, "Backup Complete")
    {
        _historyRecorder = historyRecorder ?? throw new ArgumentNullException(nameof(historyRecorder));
        _changeAnalyzer = changeAnalyzer ?? throw new ArgumentNullException(nameof(changeAnalyzer));
        _iosTableInitializer = iosTableInitializer ?? throw new ArgumentNullException(nameof(iosTableInitializer));
        _backupSignal = backupSignal ?? throw new ArgumentNullException(nameof(backupSignal));
    }

    /// <summary>
    /// A null context throws before any step runs, so no signal, cleanup or history write happens
    /// for it.
    /// </summary>
    public override async Task HandleAsync(DeviceContext context, WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        if (context is null)
            throw new ArgumentNullException(nameof(context));

        var device = context.Device;
        LogInfo(device, "Entering Complete state");

        // Signal that the current backup ran to a clean Complete.
        _backupSignal.NotifyBackupCompleted(device.Udid);

        _iosTableInitializer.CleanupSnapshotDirectory(device, context);

        // The history recorder logs and swallows its own failures, so a failed history write does
        // not stop change analysis from running.
        await _historyRecorder.RecordAsync(device, context, cancellationToken);
        await _changeAnalyzer.AnalyzeChangesAsync(device, context, stateManager, cancellationToken);
    }
}
