using System;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Backup TCS slot claim/release for excluding concurrent backup callers on a device.
/// Pure functions; no state in this type — all race safety via Interlocked.CompareExchange on DeviceContext.BackupCompletionSourceSlot.
/// </summary>
internal static class BackupSlotClaim
{
    /// <summary>
    /// CAS claim: succeeds when no claim exists OR the current claim is already completed.
    /// Concurrent losers observe the winner's non-completed claim and return false (no throw).
    /// </summary>
    internal static bool TryClaim(DeviceContext context, TaskCompletionSource<BackupResult> candidate)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(candidate);

        TaskCompletionSource<BackupResult>? current;
        do
        {
            current = context.BackupCompletionSource;
            if (current is not null && !current.Task.IsCompleted)
            {
                return false;
            }
        }
        while (Interlocked.CompareExchange(ref context.BackupCompletionSourceSlot, candidate, current) != current);

        return true;
    }

    /// <summary>
    /// CAS-release only the caller's own claim; returns true only when this caller won the release. Prevents one backup
    /// from wiping another concurrent backup's claim if this caller's exit path runs after the other's claim.
    /// </summary>
    internal static bool Release(DeviceContext context, TaskCompletionSource<BackupResult> claim)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(claim);
        return Interlocked.CompareExchange(
            ref context.BackupCompletionSourceSlot,
            null,
            claim) == claim;
    }

    /// <summary>
    /// Fails the caller's claim with <paramref name="error"/> when it is still the
    /// context's current claim; otherwise does nothing and returns false.
    /// </summary>
    internal static bool Abandon(DeviceContext context, TaskCompletionSource<BackupResult>? claim, Exception error)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(error);

        if (claim is null)
            return false;

        if ((object?)context.BackupCompletionSource != (object)claim)
            return false;

        return claim.TrySetException(error);
    }
}
