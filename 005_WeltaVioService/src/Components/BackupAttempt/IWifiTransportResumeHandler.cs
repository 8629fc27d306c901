/*
 * Groups the Wi-Fi recovery paths of a backup attempt: one handles a transient drop raised as an
 * IOException, the other an empty reply with FIN. Both take a retry strategy and a re-entry object
 * and return a nullable result. The remaining methods act per device UDID on a version-exchange
 * pin and wrap an async delegate for that UDID.
 */
using WeltaVio.Core.Models;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

internal interface IWifiTransportResumeHandler
{
    Task<BackupResult?> HandleWifiTransientTransportDropAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string backupPath,
        IOException initialException,
        BackupTransientRetryStrategy retryStrategy,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken);

    Task<BackupResult?> HandleWifiEmptyReplyFinAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string backupPath,
        BackupTransientRetryStrategy retryStrategy,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken);

    void ClearWifiVersionExchangePin(string udid);

    void MarkWifiVersionExchangeCapable(string udid);

    Func<Task> WrapWithPinClear(string udid, Func<Task> inner);
}
