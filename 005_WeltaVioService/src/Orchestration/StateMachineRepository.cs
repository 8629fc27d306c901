/*
 * Keeps each device's state machine, Device object and DeviceContext in three concurrent
 * dictionaries keyed by UDID. Store writes all three maps and stamps the machine with the current
 * UTC time, while UpdateLastAccess refreshes only that stamp. A timer started in the constructor
 * runs every five minutes and removes devices whose machine is Idle and whose stamp is older than
 * thirty minutes. The three maps are updated one after another without a shared lock, so a
 * concurrent reader can briefly find a UDID in one map but not the others.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces.Orchestration;
using Stateless;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Thread-safe repository for device state machines with lifecycle management
/// Implements IDisposable to allow cleanup on application shutdown
/// </summary>
public sealed class StateMachineRepository : ComponentBase, IStateMachineRepository, IDisposable
{
    /// <summary>
    /// The timer keeps firing on thread-pool threads until Dispose is called.
    /// </summary>
    private readonly Timer _cleanupTimer;
    private const int CleanupIntervalMinutes = 5;
    private const int InactivityTimeoutMinutes = 30;

    /// <summary>
    /// LastUpdated changes only through Store and UpdateLastAccess. Reads through GetStateMachine,
    /// GetDevice or GetContext do not refresh it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (StateMachine<DeviceState, DeviceTrigger> Machine, DateTime LastUpdated)> _stateMachines = new();
    private readonly ConcurrentDictionary<string, Device> _deviceRegistry = new();
    private readonly ConcurrentDictionary<string, DeviceContext> _deviceContexts = new();

    public StateMachineRepository(
        Microsoft.Extensions.Logging.ILogger<StateMachineRepository> logger)
        : base(logger, "StateMachine Repo")
    {
        _cleanupTimer = new Timer(
            CleanupInactiveMachines,
            null,
            TimeSpan.FromMinutes(CleanupIntervalMinutes),
            TimeSpan.FromMinutes(CleanupIntervalMinutes));
    }

    public void Store(
        string udid,
        StateMachine<DeviceState, DeviceTrigger> machine,
        Device device,
        DeviceContext context)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        if (machine is null)
            throw new ArgumentNullException(nameof(machine));
        if (device is null)
            throw new ArgumentNullException(nameof(device));
        if (context is null)
            throw new ArgumentNullException(nameof(context));

        // Storing an existing UDID replaces all three entries and resets its inactivity stamp.
        _stateMachines[udid] = (machine, DateTime.UtcNow);
        _deviceRegistry[udid] = device;
        _deviceContexts[udid] = context;

        LogDebug("Stored state machine for device {DeviceUdid}", udid);
    }

    public (StateMachine<DeviceState, DeviceTrigger> stateMachine, DateTime lastAccess)? GetStateMachine(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        return _stateMachines.TryGetValue(udid, out var entry) ? entry : null;
    }

    public Device? GetDevice(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        return _deviceRegistry.TryGetValue(udid, out var device) ? device : null;
    }

    public DeviceContext? GetContext(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        return _deviceContexts.TryGetValue(udid, out var context) ? context : null;
    }

    public void UpdateLastAccess(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        // An unknown UDID is ignored, and no entry is created for it.
        if (_stateMachines.TryGetValue(udid, out var entry))
            _stateMachines[udid] = (entry.Machine, DateTime.UtcNow);
    }

    public void Remove(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        // Removing keys that are absent is a no-op, so Remove can be called repeatedly for the
        // same UDID.
        _stateMachines.TryRemove(udid, out _);
        _deviceRegistry.TryRemove(udid, out _);
        _deviceContexts.TryRemove(udid, out _);

        LogDebug("Removed state machine for device {DeviceUdid}", udid);
    }

    public bool Contains(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));

        return _stateMachines.ContainsKey(udid);
    }

    public IReadOnlyCollection<DeviceState> GetAllStates()
    {
        return _stateMachines.Values.Select(entry => entry.Machine.State).ToList();
    }

    private void CleanupInactiveMachines(object? state)
    {
        try
        {
            // For example, at 12:40 the cutoff is 12:10. An Idle machine stamped 12:05 is removed,
            // one stamped 12:15 is kept, and a machine in any other state is kept however old its
            // stamp is.
            var cutoff = DateTime.UtcNow.AddMinutes(-InactivityTimeoutMinutes);
            // The matching keys are copied to a list before removal, so the dictionary is not
            // changed while it is being enumerated.
            var toRemove = _stateMachines
                .Where(kvp => kvp.Value.LastUpdated < cutoff && kvp.Value.Machine.State == DeviceState.Idle)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var udid in toRemove)
            {
                Remove(udid);
            }

            if (toRemove.Count > 0)
            {
                LogInfo("Cleanup removed {Count} inactive state machines", toRemove.Count);
            }
        }
        catch (Exception ex)
        {
            // The timer callback runs on a thread-pool thread, where an unhandled exception would
            // end the process, so errors are logged here instead.
            LogException(ex, "Error during state machine cleanup");
        }
    }

    public void Dispose()
    {
        // Disposing stops only the timer, and the stored machines, devices and contexts stay in
        // memory.
        _cleanupTimer?.Dispose();
    }
}
