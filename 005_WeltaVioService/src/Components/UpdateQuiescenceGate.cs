using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Export;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components;

/// <summary>Typed reason an install must wait: a cause for branching plus operator copy the shell can log or surface verbatim.</summary>
public record UpdateRefusal(UpdateRefusalCause Cause, string Message);

/// <summary>
/// Decides whether the install gate may open: head-local checks only, no IPC. Three gates, in order —
/// transaction state (a backup or extraction a device state records in flight), export jobs (the
/// <see cref="ExportJobRegistry"/>), then shell settle time (<see cref="MinimumShellUptime"/>).
/// Returns null when the install may proceed.
/// </summary>
public sealed class UpdateQuiescenceGate
{
    /// <summary>Shortest acceptable foreground-shell uptime before the gate will open.</summary>
    internal static readonly TimeSpan MinimumShellUptime = TimeSpan.FromSeconds(90);

    private readonly IStateMachineRepository _stateMachines;
    private readonly ExportJobRegistry _exports;

    public UpdateQuiescenceGate(IStateMachineRepository stateMachines, ExportJobRegistry exports)
    {
        _stateMachines = stateMachines;
        _exports = exports;
    }

    /// <summary>How long the shell foreground process has been running, or null when it isn't running at all.</summary>
    internal Func<TimeSpan?> ShellUptime { get; set; } = ResolveShellUptime;

    private static TimeSpan? ResolveShellUptime()
    {
        var shells = System.Diagnostics.Process.GetProcessesByName("WeltaVio.App.Shell");
        try
        {
            // Only the first matching process is measured when several shell instances are
            // running. DateTime.Now is used because Process.StartTime is local time.
            return shells.Length is 0 ? null : DateTime.Now - shells[0].StartTime;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process exited between enumeration and the StartTime read —
            // no longer running IS the "no shell" signal.
            return null;
        }
        finally
        {
            // Every Process handle returned is disposed, including ones that were never read and
            // the case where StartTime threw.
            foreach (var shell in shells)
            {
                shell.Dispose();
            }
        }
    }

    /// <summary>A device is safe to interrupt only in its idle base state — every other state is mid-work on someone's behalf.</summary>
    private static bool IsSafeToInterrupt(DeviceState state) => state == DeviceState.Passive;

    public UpdateRefusal? DescribeRefusal()
    {
        // Any device not in the Passive state refuses the install. The first such device decides
        // the message, and the loop stops there.
        foreach (var state in _stateMachines.GetAllStates())
        {
            if (IsSafeToInterrupt(state))
            {
                continue;
            }

            // A busy device that is not extracting is reported as a backup, so any non-Passive
            // state other than extraction maps to BackupInFlight.
            return BackupRefusalReason.IsExtracting(state)
                ? new UpdateRefusal(
                    UpdateRefusalCause.ExtractionInFlight,
                    "Update paused - messages are being imported. WeltaVio will finish importing, then install the update automatically. You don't need to do anything.")
                : new UpdateRefusal(
                    UpdateRefusalCause.BackupInFlight,
                    "Update paused - a backup is running. WeltaVio will finish the backup, then install the update automatically. You don't need to do anything.");
        }

        if (_exports.AnyRunning)
        {
            return new UpdateRefusal(
                UpdateRefusalCause.ExportInFlight,
                "Update paused - an export is running. WeltaVio will finish the export, then install the update automatically. You don't need to do anything.");
        }

        var uptime = ShellUptime();
        // A missing shell does not block the install. Only a shell known to be younger than 90
        // seconds does.
        if (uptime is {} knownUptime && knownUptime < MinimumShellUptime)
        {
            // Rounded up so the message never promises less wait than remains. At 60.2 seconds of
            // uptime, 29.8 seconds remain and the message says 30.
            var remainingSeconds = (int)Math.Ceiling((MinimumShellUptime - knownUptime).TotalSeconds);
            return new UpdateRefusal(
                UpdateRefusalCause.ShellTooYoung,
                $"Update paused - WeltaVio must be running for {(int)MinimumShellUptime.TotalSeconds} " +
                $"seconds before it can restart itself to update. Installing automatically in about {remainingSeconds} seconds. You don't need to do anything.");
        }

        return null;
    }
}
