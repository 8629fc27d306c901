/*
 * Broadcasts service status, device connect, disconnect and snapshot, backup progress and
 * completion, extraction progress, state changes and phases, usbmuxd state, slow-response
 * warnings, license, error and update notifications. Every method is async and cancellable. Some
 * take a Device plus details; others take a ready-made event or model object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;
using WeltaVio.Core.Licensing;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IStatusBroadcaster
{

    Task BroadcastServiceStatusAsync(ServiceStatus status, CancellationToken cancellationToken = default);

    Task BroadcastBackupProgressAsync(BackupProgress progress, CancellationToken cancellationToken = default);

    Task BroadcastDeviceConnectedAsync(Device device, DateTime? lastBackupDate = null, CancellationToken cancellationToken = default);

    Task BroadcastDeviceDisconnectedAsync(Device device, CancellationToken cancellationToken = default);

    Task BroadcastDeviceSnapshotChangedAsync(DeviceStateSnapshot snapshot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the device, duration, storage used and completion time are required. Every size, count
    /// and breakdown defaults to 0 or null, errorMessage and errorCode are optional, and
    /// forceBroadcast stays false unless set. backupType is passed as a raw int.
    /// </summary>
    Task BroadcastBackupCompletedAsync(Device device,
        TimeSpan backupDuration,
        long storageUsed,
        DateTime completedAt,
        long unoptimizedSizeBytes = 0,
        long actualSizeBytes = 0,
        Dictionary<string, DomainSavings>? domainBreakdown = null,
        StorageOptimizationSummary? optimizationSummary = null,
        long highWaterMarkBytes = 0,
        long extractionDbSizeBytes = 0,
        long restingFootprintBytes = 0,
        int filesBackedUp = 0,
        int backupType = 0,
        string? errorMessage = null,
        bool forceBroadcast = false,
        BackupErrorCode? errorCode = null,
        CancellationToken cancellationToken = default);

    Task BroadcastExtractionProgressAsync(Device device, ExtractionProgress progress, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the new DeviceState before the old one, so swapping the arguments still compiles but
    /// reverses the reported transition; errorMessage is optional.
    /// </summary>
    Task BroadcastStateChangeAsync(Device device,
        DeviceState newState,
        DeviceState oldState,
        string? errorMessage = null,
        CancellationToken cancellationToken = default);

    Task BroadcastPhaseCompletedAsync(Device device, DeviceState phase, TimeSpan duration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports usbmuxd availability together with whether an auto-repair was attempted and whether
    /// it succeeded. It also carries a failure reason, the repair attempts remaining and an
    /// optional list of stuck devices.
    /// </summary>
    Task BroadcastUsbmuxdStateChangedAsync(bool isAvailable, bool autoRepairAttempted, bool autoRepairSucceeded, string? failureReason, int repairAttemptsRemaining, IReadOnlyList<WeltaVio.Devices.Contracts.IPC.Events.StuckDeviceInfo>? stuckDevices = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// All three timings are seconds as doubles: inactivity, threshold and elapsed.
    /// </summary>
    Task BroadcastBackupSlowResponseWarningAsync(Device device, double inactivitySeconds, double thresholdSeconds, double elapsedSeconds, CancellationToken cancellationToken = default);

    Task BroadcastLicenseRefreshedAsync(LicenseEntitlement entitlement, CancellationToken cancellationToken = default);

    Task BroadcastErrorAsync(ErrorEvent errorEvent, CancellationToken cancellationToken = default);

    Task BroadcastUpdateAvailableAsync(UpdateAvailableEvent updateEvent, CancellationToken cancellationToken = default);

    Task BroadcastUpdateApplyingAsync(UpdateApplyingEvent applyingEvent, CancellationToken cancellationToken = default);
}
