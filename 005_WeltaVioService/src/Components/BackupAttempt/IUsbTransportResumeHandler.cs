/*
 * Handles a transient USB drop during an attempt, given the attempt context, shared state, start
 * time, attempt number and re-entry object, and checks USB presence by UDID.
 */
using WeltaVio.Core.Models;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

internal interface IUsbTransportResumeHandler
{
    Task<BackupResult?> HandleTransientDropAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string backupPath,
        Exception initialException,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken);

    bool IsUsbPresent(string udid);
}
