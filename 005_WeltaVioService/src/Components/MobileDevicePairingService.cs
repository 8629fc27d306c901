/*
 * Checks and sets up trust pairing with an iOS device over usbmux, opening a fresh lockdown client
 * on a worker thread for each call and disposing it afterwards. EnsurePairedAsync runs the status
 * check first and starts a pairing only when that check returns false. The check turns every
 * failure, including an unreachable device, into false, so a failed check also leads to a pairing
 * attempt. The class keeps no state of its own beyond the logger.
 */
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components;

/// <summary>
/// Service implementation of device pairing operations using Netimobiledevice.
/// </summary>
public class MobileDevicePairingService : ComponentBase, IDevicePairingService
{
    public MobileDevicePairingService(ILogger<MobileDevicePairingService> logger)
        : base(logger, "Pairing")
    {
    }

    /// <summary>
    /// Gives false instead of throwing on any lockdown failure. It also gives false when the token
    /// is already cancelled before the worker starts, because the outer catch takes the resulting
    /// OperationCanceledException.
    /// </summary>
    public async Task<bool> IsDevicePairedAsync(Device device, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        try
        {
            LogDebug(device, "Checking pairing status via LockdownClient.IsPaired");

            // Lockdown-over-USB runs on a worker thread; any failure counts as not paired.
            bool isPaired = await Task.Run(() =>
            {
                try
                {
                    // Disposed right after IsPaired is read, so every check costs one new usbmux
                    // connection.
                    using var lockdown = MobileDevice.CreateUsingUsbmux(udid: device.Udid, logger: Logger);
                    return lockdown.IsPaired;
                }
                catch
                {
                    return false;
                }
            }, cancellationToken).ConfigureAwait(false);

            LogDebug(device, "Pairing status: {IsPaired}", isPaired);
            return isPaired;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to check pairing status");
            return false;
        }
    }

    /// <summary>
    /// Returns true only when PairAsync reports success; other exceptions are logged and become
    /// false.
    /// </summary>
    public async Task<bool> PairDeviceAsync(Device device, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        try
        {
            LogInfo(device, "Attempting to pair device via LockdownClient.PairAsync()");

            // Pairing can wait on the device's Trust dialog, so it runs on a worker thread.
            bool success = await Task.Run(async () =>
            {
                using var lockdown = MobileDevice.CreateUsingUsbmux(
                    udid: device.Udid,
                    loggingEnabled: false,
                    logger: Logger);
                // The token goes to PairAsync as well as Task.Run, so it still reaches the pairing
                // after the worker has started.
                return await lockdown.PairAsync(cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            if (success)
            {
                LogInfo(device, "Successfully paired device");
            }
            else
            {
                LogWarning(device, "Pairing returned false");
            }

            return success;
        }
        catch (OperationCanceledException)
        {
            // Propagate cancellation so callers (notify command) don't fall into
            // a misleading "Failed to pair device." path on user cancel.
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Error pairing device");
            return false;
        }
    }

    /// <summary>
    /// Example: an already paired device costs one lockdown connection and returns true. An
    /// unpaired or unreadable one costs a second connection for pairing. With a cancelled token the
    /// check returns false, and then PairDeviceAsync rethrows the cancellation.
    /// </summary>
    public async Task<bool> EnsurePairedAsync(Device device, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        // Check if already paired
        bool isPaired = await IsDevicePairedAsync(device, cancellationToken).ConfigureAwait(false);
        if (isPaired)
        {
            LogDebug(device, "Already paired");
            return true;
        }

        // Attempt to pair
        LogInfo(device, "Not paired, attempting to pair");
        bool result = await PairDeviceAsync(device, cancellationToken).ConfigureAwait(false);

        return result;
    }
}
