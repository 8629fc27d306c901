using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Fires DeviceTrigger.OperationCancelled for a device whose work was cancelled.
/// </summary>
internal static class CancellationTriggerDispatcher
{
    /// <summary>
    /// Fires DeviceTrigger.OperationCancelled under CancellationToken.None. When the
    /// fire fails, the exception is handed to <paramref name="onFailure"/> and the
    /// backup claim captured on entry is abandoned so its waiter is released.
    /// </summary>
    /// <param name="context">The device's current iteration context.</param>
    /// <param name="stateManager">The per-device state machine to fire the trigger on.</param>
    /// <param name="onFailure">Invoked with the exception when the trigger could not be fired.</param>
    internal static async Task FireCancelledAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        Action<Exception> onFailure)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(stateManager);
        ArgumentNullException.ThrowIfNull(onFailure);

        // Both values are read before the fire, so a failure abandons the claim that existed on
        // entry, not one the failed transition may have replaced.
        var backupDevice = context.Device;
        var claimOnEntry = context.BackupCompletionSource;
        try
        {
            // CancellationToken.None is used because this runs after the caller's token was
            // already cancelled; passing that token could abort the transition itself.
            await stateManager.FireTriggerAsync(backupDevice,
                DeviceTrigger.OperationCancelled,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The callback runs first so the failure is logged even if abandoning the claim
            // throws.
            onFailure(ex);
            // Without this, a waiter on the backup claim would never complete, because no
            // Cancelled state runs to release it.
            BackupSlotClaim.Abandon(context, claimOnEntry,
                new InvalidOperationException("Backup abandoned: the device was cancelled but OperationCancelled could not be fired.", ex));
        }
    }
}
