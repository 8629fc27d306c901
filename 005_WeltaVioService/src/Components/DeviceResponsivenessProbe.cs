/*
 * Sorts a device into one of three verdicts in two stages. If usbmux no longer lists the UDID, the
 * result is Gone. Otherwise a lockdown session is opened and ProductVersion is read, giving Ready
 * or LockdownWedged. The public constructor wires in the real probes, and the internal one accepts
 * substitute delegates.
 */
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Usbmuxd;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Components.BackupAttempt;

namespace WeltaVio.Service.Components;

internal sealed class DeviceResponsivenessProbe : ComponentBase, IDeviceResponsivenessProbe
{
    /// <summary>
    /// Caps how long the lockdown probe is awaited. It is linked with the caller's token, so
    /// whichever fires first ends the wait.
    /// </summary>
    internal static readonly TimeSpan LockdownProbeBound = TimeSpan.FromSeconds(10);

    private readonly Func<string, CancellationToken, Task<bool>> _usbmuxPresence;
    private readonly Func<string, CancellationToken, Task<bool>> _lockdownResponsive;

    public DeviceResponsivenessProbe(ILogger logger)
        : this(
            logger,
            UsbTransportResumeHandler.ProbeUsbmuxPresenceAsync,
            (udid, ct) => IsLockdownResponsiveAsync(udid, logger, ct))
    {
    }

    internal DeviceResponsivenessProbe(
        ILogger logger,
        Func<string, CancellationToken, Task<bool>> usbmuxPresence,
        Func<string, CancellationToken, Task<bool>> lockdownResponsive)
        : base(logger, "Device Responsiveness Probe")
    {
        _usbmuxPresence = usbmuxPresence ?? throw new ArgumentNullException(nameof(usbmuxPresence));
        _lockdownResponsive = lockdownResponsive ?? throw new ArgumentNullException(nameof(lockdownResponsive));
    }

    public async Task<DeviceResponsivenessVerdict> ProbeAsync(string udid, CancellationToken cancellationToken)
    {
        // A device usbmux cannot see skips the slower lockdown connect entirely.
        var present = await _usbmuxPresence(udid, cancellationToken).ConfigureAwait(false);
        if (!present)
            return DeviceResponsivenessVerdict.Gone;

        var responsive = await _lockdownResponsive(udid, cancellationToken).ConfigureAwait(false);
        return responsive ? DeviceResponsivenessVerdict.Ready : DeviceResponsivenessVerdict.LockdownWedged;
    }

    private static async Task<bool> IsLockdownResponsiveAsync(
        string udid,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            // The connect and GetValue calls take no token, so only the wait is bounded. On
            // timeout this task may keep running in the background.
            var probeTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    using var lockdown = MobileDevice.CreateUsingUsbmux(
                        udid,
                        logger: logger);
                    // A null ProductVersion counts as unresponsive, just like an exception.
                    return lockdown.GetValue("ProductVersion") != null;
                }
                catch (Exception)
                {
                    return false;
                }
            }, System.Threading.CancellationToken.None);

            using var boundCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            boundCts.CancelAfter(LockdownProbeBound);
            // WaitAsync throws on timeout or cancellation. The outer catch turns that into false,
            // so caller cancellation yields LockdownWedged rather than an exception.
            return await probeTask.WaitAsync(boundCts.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
