using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Writes the [DIAG] lines of one backup session: which classifier rules fired, and the
/// device's recent USB-tunnel churn next to a Wi-Fi FIN onset. Logging only; never changes the
/// backup's course.
/// </summary>
internal sealed class BackupAttemptDiagnostics : ComponentBase, IBackupAttemptDiagnostics
{
    private readonly BackupRulesEngine _rulesEngine;
    private readonly IDeviceChurnDiagnostics _churnDiagnostics;
    private readonly bool _verbose;

    public BackupAttemptDiagnostics(
        ILogger logger,
        BackupRulesEngine rulesEngine,
        IDeviceChurnDiagnostics churnDiagnostics,
        ServiceConfiguration config)
        : base(logger, "BackupDiagnostics")
    {
        _rulesEngine = rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine));
        _churnDiagnostics = churnDiagnostics ?? throw new ArgumentNullException(nameof(churnDiagnostics));
        _verbose = (config ?? throw new ArgumentNullException(nameof(config))).EnableDiagnosticLogging;
    }

    public void LogClassifierRuleFireCounts(Device device)
    {
        var counts = _rulesEngine.RuleFireCounts
            .OrderByDescending(kvp => kvp.Value)
            .Select(kvp => $"{kvp.Key}={kvp.Value}")
            .ToList();
        LogInfo(device, "[DIAG] Classifier rule fires ({RuleCount} rules): {RuleFires}; unmatched={Unmatched}",
            counts.Count, counts.Count == 0 ? "none" : string.Join(", ", _verbose ? counts : counts.Take(10)),
            _rulesEngine.UnmatchedCount);
    }

    public void LogFinOnsetChurnCorrelation(Device device, int finStreak)
    {
        var churn = _churnDiagnostics.GetChurn(device.Udid, DateTime.UtcNow);
        LogInfo(device,
            "[DIAG] Wi-Fi FIN onset (streak {FinStreak}) — USB-tunnel churn: {Supersessions} recent supersession(s), last {SinceLast} ago",
            finStreak, churn.RecentSupersessionCount,
            churn.TimeSinceLastSupersede is { } since ? $"{since.TotalSeconds:F0}s" : "never");
    }
}
