using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Diagnostic logging seam for one backup session.
/// </summary>
internal interface IBackupAttemptDiagnostics
{
    /// <summary>Emit the per-session classifier rule-fire tally.</summary>
    void LogClassifierRuleFireCounts(Device device);

    /// <summary>Emit a FIN-onset ↔ churn-event correlation line.</summary>
    void LogFinOnsetChurnCorrelation(Device device, int finStreak);
}
