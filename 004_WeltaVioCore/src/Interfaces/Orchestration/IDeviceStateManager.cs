using WeltaVio.Core.Models;
using WeltaVio.Core.State;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Interfaces.Orchestration;

/// <summary>
/// Device state lifecycle: backup trigger and cancel-gesture entry points, device status
/// reads, and recent-backup-history reads. Extended partial state stays internal and
/// non-mockable. Counterpart to IDeviceOrchestrator.
/// </summary>
public interface IDeviceStateManager
{
    /// <summary>
    /// Creates a state machine for the device with the specified backup options.
    /// </summary>
    /// <param name="device">The device to create the state machine for.</param>
    /// <param name="options">The backup options for the operation.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationTokenSource">Optional cancellation token.</param>
    /// <returns>The created state machine instance.</returns>
    object CreateStateMachine(Device device, BackupOptions options, IProgress<BackupProgress>? progress = null, CancellationTokenSource? cancellationTokenSource = null);

    /// <summary>
    /// Fires a trigger for the device state machine.
    /// </summary>
    Task FireTriggerAsync(Device device, DeviceTrigger trigger, CancellationToken cancellationToken);

    /// <summary>
    /// Fires an error trigger for the device state machine.
    /// </summary>
    Task FireErrorTriggerAsync(Device device, string errorMessage, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the device's current state-machine state; pairs with GetStateEntryTime for how long
    /// the device has sat in that state.
    /// </summary>
    DeviceState GetCurrentState(Device device);
    /// <summary>
    /// Null when no entry time is recorded for the device, so callers must handle a missing
    /// timestamp rather than assume one.
    /// </summary>
    DateTime? GetStateEntryTime(Device device);

    /// <summary>
    /// Call before firing triggers or reading state when a state machine for the device may not yet
    /// exist.
    /// </summary>
    void EnsureStateMachineExists(Device device);

    /// <summary>
    /// Returns an untyped context object or null; callers cast it, so the extended partial state
    /// stays internal and off the mockable surface.
    /// </summary>
    object? GetDeviceContext(Device device);

    /// <summary>
    /// Create the per-device extraction database at Devices/{uuid}/extraction.db if missing.
    /// Thin wrapper around DatabaseMigrationManager so callers don't need to reach the state manager's internals.
    /// </summary>
    Task InitializeExtractionDatabaseAsync(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// Starts a backup operation for the specified device.
    /// </summary>
    Task<BackupResult> StartBackupAsync(Device device, BackupOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Cancels the current backup operation for the specified device.
    /// </summary>
    Task CancelBackupAsync(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// Views → Backup History. Device's most recent backups newest-first; switch to the Backup History tab refetches this. The full history still lives on disk and is browsed in Archive Browser, since session history is cleared on disconnect and userdata-clear.
    /// </summary>
    Task<System.Collections.Generic.IReadOnlyList<BackupHistoryEntry>> GetBackupHistoryAsync(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other members this takes no cancellation token, so a status read cannot be
    /// cancelled by the caller.
    /// </summary>
    Task<DeviceStatus> GetDeviceStatus(Device device);
}
