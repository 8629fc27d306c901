/*
 * Waits for the AppleMobileDeviceLauncher process to appear by polling the process list, then
 * sends one informational toast asking the user to replug their device; if the launcher never
 * shows up within the window, nothing is sent.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;

namespace WeltaVio.Devices.HostInterop;

/// <summary>
/// Executes repair commands with their required reconnect notification.
/// </summary>
public class RepairCommandExecutor : ComponentBase
{
    /// <summary>
    /// With a 1,000 ms interval this allows at most 60 polls.
    /// </summary>
    private const int MaxReconnectWaitMs = 60_000;
    private const int ReconnectPollIntervalMs = 1_000;

    private readonly INotificationService _notifications;

    /// <summary>
    /// Initializes a new instance of the <see cref="RepairCommandExecutor"/> class.
    /// </summary>
    public RepairCommandExecutor(
        ILogger<RepairCommandExecutor> logger,
        INotificationService notifications)
        : base(logger, "RepairCommandExecutor")
    {
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
    }

    /// <summary>
    /// Polls for the AppleMobileDeviceLauncher process to appear, then
    /// shows a single reconnect toast. Gives up silently after the timeout.
    /// </summary>
    public async Task WaitForLauncherThenToastAsync(CancellationToken cancellationToken = default)
    {
        // Counts poll intervals rather than measuring wall-clock time, so it stays a multiple of
        // 1,000: the first check happens at 1,000 and the last at 60,000.
        var elapsed = 0;
        var launcherProcessName = "AppleMobileDeviceLauncher";
        LogInfo("Waiting for {Launcher} to appear before sending reconnect toast", launcherProcessName);

        while (elapsed < MaxReconnectWaitMs && !cancellationToken.IsCancellationRequested)
        {
            // The delay comes before each check, and a cancelled token makes Task.Delay throw,
            // which propagates to the caller.
            await Task.Delay(ReconnectPollIntervalMs, cancellationToken).ConfigureAwait(false);
            elapsed += ReconnectPollIntervalMs;

            var procs = Process.GetProcessesByName(launcherProcessName);
            var found = procs.Length > 0;
            // Process objects are disposed right after the count is taken.
            foreach (var p in procs) p.Dispose();

            if (found)
            {
                LogInfo("{Launcher} detected after {Elapsed}ms — sending reconnect toast", launcherProcessName, elapsed);
                await _notifications.SendInfoNotificationAsync(
                    "Reconnect Your Device",
                    "Please unplug and replug your iPhone or iPad to restore the connection.",
                    NotificationMode.WeltaVio,
                    "repair-reconnect",
                    cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Also reached if cancellation is observed at the loop condition rather than during the
        // delay.
        LogWarning("{Launcher} did not appear within timeout — skipping reconnect toast", launcherProcessName);
    }
}
