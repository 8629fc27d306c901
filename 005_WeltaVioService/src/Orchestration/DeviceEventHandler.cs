/*
 * Reacts to two coordinator events for a device. An auto-backup request starts a backup only when
 * the device is Idle. A disconnect cancels a backup whose state lies between Connected and
 * BackupCompleted, and lets later states run on. The constructor subscribes both handlers and
 * Dispose removes them. The state manager is resolved lazily from the service provider on the
 * first event, because DeviceStateManager takes this handler in its own constructor. Both handlers
 * are async void, so every failure is caught and logged inside them instead of reaching the event
 * raiser.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration;

/// <summary>Handles device-level events coordinating backup lifecycle and cleanup.</summary>
public class DeviceEventHandler : ComponentBase
{
    /// <summary>
    /// Used only to resolve IDeviceStateManager lazily through StateManager.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IDeviceEventCoordinator _deviceEventCoordinator;
    /// <summary>
    /// Null until the first event touches StateManager, then cached for every later event.
    /// </summary>
    private IDeviceStateManager? _stateManager;

    // LAZY PROPERTY: Resolves IDeviceStateManager on first use to avoid circular dependency
    // Problem: DeviceStateManager constructor needs DeviceEventHandler, which constructor needs DeviceStateManager
    // Solution: Resolve IDeviceStateManager from service provider when actually needed (in event handlers)
    private IDeviceStateManager StateManager =>
        _stateManager ??= _serviceProvider.GetRequiredService<IDeviceStateManager>();

    /// <summary>Constructs handler for backup auto-trigger and device disconnect detection.</summary>
    public DeviceEventHandler(
        IServiceProvider serviceProvider,
        IDeviceEventCoordinator deviceEventCoordinator,
        ILogger<DeviceEventHandler> logger)
        : base(logger, "Device Event Handler")
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _deviceEventCoordinator = deviceEventCoordinator ??
                                  throw new ArgumentNullException(nameof(deviceEventCoordinator));

        // Dispose removes these same two subscriptions; until then the coordinator holds a
        // reference to this handler.
        _deviceEventCoordinator.AutoBackupRequested += OnAutoBackupRequested!;
        _deviceEventCoordinator.DeviceDisconnectedRequested += OnDeviceDisconnectedRequested!;
    }

    private async void OnAutoBackupRequested(object sender, DeviceEventArgs e)
    {
        // A null args object or a missing device is ignored without logging.
        if (e?.Device == null)
            return;

        try
        {
            var currentStatus = await StateManager.GetDeviceStatus(e.Device);
            // Only Idle proceeds; every other state, Error included, skips the request.
            if (currentStatus.State != DeviceState.Idle)
            {
                LogInfo(e.Device, "Auto-backup skipped - backup already in progress");
                return;
            }

            LogInfo(e.Device, "Starting auto-backup");
            // The backup runs on the thread pool and is not awaited, so this handler returns once
            // it is queued; failures inside the task are logged there, not by the outer catch.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Uses default BackupOptions and no cancellation token, so only a
                    // disconnect-driven cancel can stop it.
                    await StateManager.StartBackupAsync(e.Device, new BackupOptions(), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    LogException(ex, e.Device, "Auto-backup failed");
                }
            });
        }
        catch (Exception ex)
        {
            LogException(ex, e.Device, "Error handling auto-backup request");
        }
    }

    private async void OnDeviceDisconnectedRequested(object sender, DeviceEventArgs e)
    {
        if (e?.Device == null)
            return;

        try
        {
            var currentStatus = await StateManager.GetDeviceStatus(e.Device);
            // Relies on the ordering of DeviceState values: for example, a device at
            // BackupCompleted is cancelled, while one in any later stage keeps going.
            if (currentStatus.State >= DeviceState.Connected && currentStatus.State <= DeviceState.BackupCompleted)
            {
                LogInfo(e.Device, "Cancelling backup due to device disconnection");
                // Returning here keeps the later-stage log below from being written for a
                // cancelled backup.
                await StateManager.CancelBackupAsync(e.Device, CancellationToken.None);
                return;
            }

            // Later stages continue, since extraction works from local disk.
            if (currentStatus.State != DeviceState.Idle)
            {
                LogInfo(e.Device, "Device disconnected during {State} - continuing (extraction works from local disk)",
                    currentStatus.State);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, e.Device, "Error handling device disconnection");
        }
    }

    /// <summary>Unsubscribes from coordinator events to prevent memory leaks.</summary>
    public void Dispose()
    {
        // Called from DeviceStateManager.Dispose.
        _deviceEventCoordinator.AutoBackupRequested -= OnAutoBackupRequested!;
        _deviceEventCoordinator.DeviceDisconnectedRequested -= OnDeviceDisconnectedRequested!;
    }
}
