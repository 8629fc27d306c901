using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.HostInterop.Interfaces;
using DiagProcess = System.Diagnostics.Process;

namespace WeltaVio.Devices.HostInterop;

/// <summary>
/// Attempts to repair the Apple device driver connection by restarting the
/// iTunes Mobile Device Service or killing and relaunching Apple Devices.
/// </summary>
/// <remarks>
/// <para>
/// On machines that have the classic iTunes build installed, the Apple Mobile
/// Device Service is present and can be cycled. Otherwise the Apple Devices app
/// is restarted as a whole.
/// </para>
/// <para>
/// Note: <c>AMPDevicesAgent.exe</c> is a <b>device-attached agent</b>: it
/// exits on its own when no Apple device is connected. Consequently a relaunch
/// check on a host with no Apple device attached will observe the agent gone.
/// </para>
/// <para>
/// Each repair attempt is preceded by an unconditional termination of any
/// <c>AppleMobileDeviceProcess</c> / <c>AppleMobileDeviceLauncher</c> /
/// <c>AMPDevicesAgent</c> instance.
/// </para>
/// <para>
/// <b>Cross-session coordination:</b> a system-scope named mutex serialises
/// the repair across all WeltaVio sessions on the host.
/// </para>
/// </remarks>
public class AppleServiceRepairHelper : ComponentBase, IAppleServiceRepairHelper
{
    /// <summary>Apple's Microsoft Store AppX package family name for the modern Apple Devices app.</summary>
    private const string AppleDevicesPackageFamilyName = "AppleInc.AppleDevices_nzyj5cx40ttqa";

    /// <summary>Maximum time to wait for the iTunes service to stop before giving up.</summary>
    private const int StopTimeoutSeconds = 30;

    /// <summary>Maximum time to wait for the iTunes service to start before giving up.</summary>
    private const int StartTimeoutSeconds = 30;

    /// <summary>Maximum time to wait for the device agent to appear after relaunch.</summary>
    private const int AgentSettleTimeoutSeconds = 10;

    /// <summary>Polling interval when waiting for the agent to appear after relaunch.</summary>
    private const int AgentPollIntervalMs = 500;

    /// <summary>System-scope (Global) named mutex name shared by every WeltaVio session on the host.</summary>
    private const string RepairMutexName = "Global\\WeltaVio.AppleRepair";

    /// <summary>
    /// After 30 seconds without the mutex this session stops waiting and reports success instead of
    /// repairing.
    /// </summary>
    private static readonly TimeSpan RepairMutexAcquireTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Initializes a new instance of the <see cref="AppleServiceRepairHelper"/> class.
    /// </summary>
    public AppleServiceRepairHelper(ILogger<AppleServiceRepairHelper> logger)
        : base(logger, "AppleRepair")
    {
    }

    /// <inheritdoc/>
    public Task<bool> TryRepairAsync(CancellationToken cancellationToken = default)
    {
        // Offload to the thread-pool so callers on a UI thread don't have
        // Process.Kill / ServiceController.WaitForStatus / Thread.Sleep block it.
        return Task.Run(() => TryRepairWithCrossSessionLockAsync(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Acquires the cross-session Global mutex before performing the repair.
    /// If another session is already repairing the stack we skip this attempt and
    /// return true.
    /// </summary>
    private async Task<bool> TryRepairWithCrossSessionLockAsync(CancellationToken cancellationToken)
    {
        // The Global\ prefix makes the name visible across logon sessions; the first caller
        // creates the mutex and later callers open the same kernel object.
        using var mutex = new Mutex(initiallyOwned: false, name: RepairMutexName);
        bool acquired;
        try
        {
            // WaitOne is fine on a thread-pool thread (we're already inside Task.Run).
            // AbandonedMutexException means a prior session crashed while holding the
            // lock — we still own it now, just act on that fact and continue.
            acquired = mutex.WaitOne(RepairMutexAcquireTimeout);
        }
        catch (AbandonedMutexException)
        {
            LogWarning("Cross-session repair mutex was abandoned by another session; proceeding with repair");
            // When WaitOne throws AbandonedMutexException the calling thread already owns the
            // mutex, so it must still be released in the finally below.
            acquired = true;
        }

        if (!acquired)
        {
            LogInfo("Another session is repairing the Apple stack; skipping our repair attempt");
            // Returns true without repairing anything, so callers cannot tell a skipped attempt
            // from a successful one.
            return true;
        }

        try
        {
            return await ExecuteRepairAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A mutex is owned by the thread that acquired it. Releasing here works because
            // ExecuteRepairAsync always returns an already completed task, so the await continues
            // on the same thread. A truly asynchronous step before this point could move the
            // release to another thread, where ReleaseMutex throws.
            mutex.ReleaseMutex();
        }
    }

    private Task<bool> ExecuteRepairAsync(CancellationToken cancellationToken)
    {
        // Unconditional pre-kill regardless of which repair path we take.
        KillProcessesByName("AppleMobileDeviceProcess");
        // These kills run before either repair path, so on the service path the processes are
        // already gone when the service is stopped.
        KillProcessesByName("AppleMobileDeviceLauncher");
        KillProcessesByName("AMPDevicesAgent");

        // Without the Windows service control manager there is no Apple service or app to restart:
        // the repair could not run (NoElevationAvailable to the caller).
        if (!OperatingSystem.IsWindows())
        {
            LogWarning("Apple service repair needs the Windows service control manager; not available here");
            return Task.FromResult(false);
        }

        // Prefer the iTunes service if it exists (classic build), matched by
        // service name or display name.
        var itunesService = ServiceController.GetServices()
            .FirstOrDefault(s =>
                s.ServiceName == "Apple Mobile Device Service" ||
                s.DisplayName == "Apple Mobile Device Service");

        // Only the first service matching either name is used.
        if (itunesService != null)
        {
            return TryRepairViaiTunesAsync(itunesService);
        }

        // No iTunes service: restart the Apple Devices app instead.
        return Task.FromResult(TryRepairViaAppleDevices());
    }

    private Task<bool> TryRepairViaiTunesAsync(ServiceController itunesService)
    {
        LogInfo("Repairing connection via iTunes AMDS service: {ServiceName}", itunesService.ServiceName);

        try
        {
            // A fresh controller is opened by name so Status is read now rather than taken from
            // the instance returned by GetServices.
            using var ctrl = new ServiceController(itunesService.ServiceName);

            // Stop only if running
            if (ctrl.Status != ServiceControllerStatus.Stopped &&
                ctrl.Status != ServiceControllerStatus.StopPending)
            {
                ctrl.Stop();
            }

            // The wait also covers a service already in StopPending. If it does not reach Stopped
            // within 30 seconds, Start is never attempted.
            ctrl.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(StopTimeoutSeconds));
            ctrl.Start();
            ctrl.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(StartTimeoutSeconds));

            return Task.FromResult(true);
        }
        catch (System.ServiceProcess.TimeoutException ex)
        {
            // WaitForStatus throws System.ServiceProcess.TimeoutException, a different type from
            // System.TimeoutException, hence the full name.
            LogWarning("Timed out waiting for Apple Mobile Device Service to change state: {Message}", ex.Message);
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to restart Apple Mobile Device Service");
            return Task.FromResult(false);
        }
    }

    private bool TryRepairViaAppleDevices()
    {
        // Step 1 — Kill every AppleDevices process and its entire child tree.
        var processes = DiagProcess.GetProcessesByName("AppleDevices");
        foreach (var proc in processes)
        {
            try
            {
                // Kill(true) also ends child processes; a process that already exited throws and
                // is only logged.
                proc.Kill(true); // true = kill entire process tree
                LogInfo("Killed Apple Devices process tree (PID {Pid})", proc.Id);
            }
            catch (Exception ex)
            {
                LogWarning("Failed to kill Apple Devices process (PID {Pid}): {Message}", proc.Id, ex.Message);
            }
            finally
            {
                proc.Dispose();
            }
        }

        // Step 2 — Give Windows time to release the device session.
        if (processes.Length > 0)
        {
            // The pause happens only when at least one process was found, so a host with the app
            // not running relaunches at once.
            Thread.Sleep(3000);
        }

        // Step 3 — Relaunch Apple Devices via its Store URI.
        try
        {
            // A shell: AppsFolder path needs UseShellExecute. The launch is not awaited, and a
            // failure here does not stop the agent relaunch below.
            DiagProcess.Start(new ProcessStartInfo
            {
                FileName = $"shell:AppsFolder\\AppleInc.AppleDevices_nzyj5cx40ttqa!App",
                UseShellExecute = true
            });
            LogInfo("Relaunched Apple Devices via Store URI");
        }
        catch (Exception ex)
        {
            LogWarning("Failed to relaunch Apple Devices — user may need to reopen it manually: {Message}", ex.Message);
        }

        // Step 4 — Relaunch AMPDevicesAgent.exe via its app execution alias.
        // The agent is device-attached and exits when no Apple device is
        // connected, so success is judged after a settle window.
        try
        {
            // UseShellExecute lets the shell resolve the execution alias.
            DiagProcess.Start(new ProcessStartInfo("AMPDevicesAgent.exe")
            {
                UseShellExecute = true,
                CreateNoWindow = true
            });
        }
        catch (Exception ex)
        {
            LogWarning("Failed to relaunch {Agent}: {Message}", "AMPDevicesAgent", ex.Message);
        }

        // Step 5 — Bounded settle window. Before declaring success,
        // confirm the agent is actually alive.
        var agentRunning = WaitForAgent();
        if (agentRunning)
        {
            LogInfo("Relaunched {Agent} via app execution alias", "AMPDevicesAgent");
        }
        else
        {
            LogWarning(
                "{Agent} did not stay running after relaunch. It is device-attached and exits when no Apple device is connected, so this is expected with nothing plugged in.",
                "AMPDevicesAgent");
        }

        // The result reflects only whether the agent was seen, so with no device attached this
        // returns false even when every earlier step succeeded.
        return agentRunning;
    }

    /// <summary>
    /// Polls for <c>AMPDevicesAgent</c> to appear. Returns <c>true</c> as soon as
    /// it is observed, or <c>false</c> if <see cref="AgentSettleTimeoutSeconds"/>
    /// elapses without it showing up.
    /// </summary>
    private bool WaitForAgent()
    {
        // About one check every half second for up to 10 seconds, so roughly 20 polls plus the
        // time each enumeration takes.
        var deadline = DateTime.UtcNow.AddSeconds(AgentSettleTimeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            var agents = DiagProcess.GetProcessesByName("AMPDevicesAgent");
            try
            {
                if (agents.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                // Every returned Process is disposed, including on the early return above.
                foreach (var a in agents) a.Dispose();
            }

            Thread.Sleep(AgentPollIntervalMs);
        }

        return false;
    }

    /// <summary>
    /// Best-effort termination of all processes with the given name.
    /// Logs at Information if the process was killed, Warning when the kill
    /// itself failed. All exceptions are swallowed: failing to kill a process
    /// must never abort the repair attempt itself.
    /// </summary>
    private void KillProcessesByName(string processName)
    {
        foreach (var proc in DiagProcess.GetProcessesByName(processName))
        {
            try
            {
                // Kill() without the tree flag ends only the named process; one that already
                // exited throws and is only logged.
                proc.Kill();
                LogInfo("Killed orphaned {ProcessName} (PID {Pid})", processName, proc.Id);
            }
            catch (Exception ex)
            {
                LogWarning("Failed to kill {ProcessName} (PID {Pid}): {Message}", processName, proc.Id, ex.Message);
            }
            finally
            {
                proc.Dispose();
            }
        }
    }
}
