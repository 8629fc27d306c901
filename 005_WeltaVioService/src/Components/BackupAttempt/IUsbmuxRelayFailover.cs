/*
 * Offers one asynchronous failover attempt for a backup, using a device record together with the
 * attempt context, state and re-entry object, and returning a nullable result.
 */
using WeltaVio.Core.Models;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

internal interface IUsbmuxRelayFailover
{
    Task<BackupResult?> TryFailoverAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        WeltaVio.Devices.Contracts.Models.DeviceRecord rec,
        DateTime startTime,
        string backupPath,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken);
}
