/*
 * Answers read-only questions about a device from the state-machine repository, the history
 * manager and the progress tracker, without firing triggers. GetDeviceStatus combines the current
 * state, the state entry time, the last progress and the context's last error into one
 * DeviceStatus, looking up the repository separately for each part. A device with no machine
 * reports Idle, and the entry time and error are taken from the context only when one exists.
 * Results come back as completed tasks, and history failures are logged before being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration;

/// <summary>Provides device status and availability queries without executing transitions.</summary>
public sealed class DeviceStatusProvider : ComponentBase, IDeviceStatusProvider
{
    /// <summary>
    /// Source of the state machine and context for each Udid.
    /// </summary>
    private readonly IStateMachineRepository _repository;
    private readonly IBackupHistoryManager _historyManager;
    /// <summary>
    /// Holds the last reported progress per Udid, which is copied into ProgressPercentage.
    /// </summary>
    private readonly IBackupProgressTracker _progressTracker;

    /// <summary>Constructs status provider.</summary>
    public DeviceStatusProvider(
        IStateMachineRepository repository,
        IBackupHistoryManager historyManager,
        IBackupProgressTracker progressTracker,
        ILogger<DeviceStatusProvider> logger)
        : base(logger, "Status Provider")
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _progressTracker = progressTracker ?? throw new ArgumentNullException(nameof(progressTracker));
    }

    /// <summary>Gets current state of device.</summary>
    public DeviceState GetCurrentState(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;
        var stateMachineEntry = _repository.GetStateMachine(deviceUdid);
        if (stateMachineEntry.HasValue)
        {
            // Only a found machine refreshes last access; a lookup for an unknown device leaves
            // the repository unchanged.
            _repository.UpdateLastAccess(deviceUdid);
            return stateMachineEntry.Value.stateMachine.State;
        }

        // No machine is read as Idle, so a device that was never given a machine, or whose machine
        // was removed, looks ready for a new operation.
        return DeviceState.Idle;
    }

    /// <summary>Gets entry time into current state.</summary>
    public DateTime? GetStateEntryTime(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;
        var context = _repository.GetContext(deviceUdid);
        // The UTC time stamped by DeviceStateManager's transition callback, or null when no
        // context exists.
        return context?.StateEntryTime;
    }

    /// <summary>Gets status of a specific device.</summary>
    public Task<DeviceStatus> GetDeviceStatus(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;
        // GetCurrentState also refreshes last access; the context is fetched again separately to
        // get the error text.
        var currentState = GetCurrentState(device);
        var stateEntryTime = GetStateEntryTime(device);
        var context = _repository.GetContext(deviceUdid);

        // The current file and byte counts are not filled here, so the tracker's percentage is the
        // only progress figure callers receive.
        var status = new DeviceStatus
        {
            Device = device,
            State = currentState,
            StateEntryTime = stateEntryTime,
            ProgressPercentage = _progressTracker.GetLastProgress(deviceUdid),
            CurrentFile = null,
            BytesProcessed = 0,
            TotalBytes = 0,
            ErrorMessage = context?.LastError
        };

        // Everything is computed synchronously; Task.FromResult only satisfies the async
        // interface.
        return Task.FromResult(status);
    }

    /// <summary>Gets device context for observability - always available even without backup</summary>
    public object GetDeviceContext(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // The raw context object stored for this Udid, handed out as object.
        return _repository.GetContext(device.Udid);
    }

    /// <summary>Gets backup history for the device.</summary>
    public Task<IReadOnlyList<BackupHistoryEntry>> GetBackupHistoryAsync(Device device, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        try
        {
            // The history manager is called synchronously and its list is wrapped in a completed
            // task.
            var history = _historyManager.GetHistory(device);
            return Task.FromResult(history);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to get backup history");
            // Because the method is not async, the exception is rethrown synchronously to the
            // caller after logging, not returned as a faulted task.
            throw;
        }
    }
}
