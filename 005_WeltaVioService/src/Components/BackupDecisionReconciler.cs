using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Service.Extensions;
using System.Data.Common;

namespace WeltaVio.Service.Components;

/// <summary>
/// One row from Manifest.db where the mid-backup decision and the deferred
/// sweep disagreed on the keep-vs-stub decision.
/// </summary>
public sealed record DisagreementEntry(
    string DevicePath,
    string ManifestDomain,
    string ManifestRelativePath,
    RuleDecision MidBackupDecision,
    RuleDecision SweepDecision);

/// <summary>
/// Summary of the cross-reference between mid-backup decisions and the deferred sweep
/// (BackupRulesEngine classification over Manifest.db).
/// </summary>
public sealed record BackupReconciliationReport(
    int TotalManifestEntries,
    int ManifestEntriesSeenMidBackup,
    int SweepOnlyEntries,
    int AgreeKeep,
    int AgreeStub,
    IReadOnlyList<DisagreementEntry> DataLossDisagreements,
    IReadOnlyList<DisagreementEntry> BenignDisagreements,
    IReadOnlyDictionary<string, int> SweepMatchCounts,
    long UnmatchedByAnyRule);

/// <summary>
/// Raised from the reconciliation pass when the mid-backup decision stubbed a
/// file the sweep would keep.
/// </summary>
public sealed record BackupReconciliationWarningEvent(
    IReadOnlyList<DisagreementEntry> DataLossDisagreements);

/// <summary>
/// Cross-references the mid-backup file decisions captured during a backup attempt
/// against the deferred sweep (BackupRulesEngine classification of every flags==1
/// entry in Manifest.db). Logs data-loss disagreements and returns a summary.
/// </summary>
public sealed class BackupDecisionReconciler
{
    private readonly Microsoft.Extensions.Logging.ILogger<BackupDecisionReconciler> _logger;

    public event System.Action<BackupReconciliationWarningEvent>? Warning;

    public BackupDecisionReconciler(Microsoft.Extensions.Logging.ILogger<BackupDecisionReconciler>? logger = null)
    {
        _logger = logger ?? NullLogger<BackupDecisionReconciler>.Instance;
    }

    /// <summary>
    /// Walks every flags==1 row in Manifest.db and classifies it with the deferred
    /// BackupRulesEngine, then cross-references against midBackupDecisions. Returns a
    /// summary report and warns on data-loss disagreements.
    /// </summary>
    /// <param name="manifestPath">Absolute path to the device's Manifest.db file.</param>
    /// <param name="midBackupDecisions">
    /// Per-path decision map captured during the active transfer.
    /// </param>
    /// <param name="engine">Constructed BackupRulesEngine with its configured rules.</param>
    public BackupReconciliationReport Reconcile(
        string manifestPath,
        IReadOnlyDictionary<string, RuleDecision> midBackupDecisions,
        BackupRulesEngine engine)
    {
        // The index maps logical path to the original mid-backup key, so Manifest relativePath
        // values can find decisions recorded under device paths.
        var midBackupIndex = BuildLogicalIndex(midBackupDecisions);

        var total = 0;
        var reconciled = 0;
        var sweepOnly = 0;
        var agreeKeep = 0;
        var agreeStub = 0;
        var dataLoss = new List<DisagreementEntry>();
        var benign = new List<DisagreementEntry>();
        var sweepCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        // Read-only with pooling off, so no write lock is taken on Manifest.db and no pooled
        // handle stays open after this method.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = manifestPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();

        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT fileID, domain, relativePath FROM Files WHERE flags = 1";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            total++;
            // A NULL column is treated as an empty string, so a row without a path is still
            // classified and counted.
            var domain = reader.Get<string>("domain") ?? string.Empty;
            var relativePath = reader.Get<string>("relativePath") ?? string.Empty;
            var sweep = engine.ClassifyManifestEntry(domain, relativePath);
            var sweepTag = $"{sweep}";
            // Every flags=1 row adds to the sweep tally, including rows never seen mid-backup.
            sweepCounts[sweepTag] = sweepCounts.GetValueOrDefault(sweepTag) + 1;

            // Matches on relativePath alone; domain is not part of the key, so the same relative
            // path in two domains hits the same mid-backup decision.
            if (!midBackupIndex.TryGetValue(relativePath, out var midPath))
            {
                sweepOnly++;
                continue;
            }
            reconciled++;
            // Reads through the original key because the index stores only the key, not the
            // decision.
            var mid = midBackupDecisions[midPath];
            if (mid == sweep)
            {
                // Any agreed decision other than Keep is counted as a stub agreement.
                if (mid == RuleDecision.Keep) { agreeKeep++; } else { agreeStub++; }
            }
            else if (mid == RuleDecision.Stub && sweep == RuleDecision.Keep)
            {
                // DATA-LOSS DISAGREEMENT: mid-backup stubbed a file the sweep would keep.
                dataLoss.Add(new(midPath, domain, relativePath, mid, sweep));
            }
            else
            {
                // Any remaining mismatch lands here, for example Keep mid-backup against Stub in
                // the sweep, where the extra data was kept.
                benign.Add(new(midPath, domain, relativePath, mid, sweep));
            }
        }

        if (dataLoss.Count > 0)
        {
            // Every data-loss path goes into one log line; a large disagreement set makes a long
            // message.
            _logger.LogWarning(
                "BackupDecisionReconciler: {Count} data-loss disagreement(s) detected (mid-backup stubbed files the sweep would keep). Paths: {Paths}",
                dataLoss.Count,
                string.Join(", ", dataLoss.Select(d => d.DevicePath)));
            // Raised only after the whole manifest has been read, and synchronously, so a handler
            // that throws stops the report from being returned.
            Warning?.Invoke(new BackupReconciliationWarningEvent(dataLoss));
        }

        return new BackupReconciliationReport(
            TotalManifestEntries: total,
            ManifestEntriesSeenMidBackup: reconciled,
            SweepOnlyEntries: sweepOnly,
            AgreeKeep: agreeKeep,
            AgreeStub: agreeStub,
            DataLossDisagreements: dataLoss,
            BenignDisagreements: benign,
            SweepMatchCounts: sweepCounts,
            UnmatchedByAnyRule: engine.UnmatchedCount);
    }

    private static Dictionary<string, string> BuildLogicalIndex(
        IReadOnlyDictionary<string, RuleDecision> midBackupDecisions)
    {
        // If several keys normalize to the same logical path, only the one enumerated last is
        // kept. The others are never reconciled, so their rows are judged against that survivor's
        // decision.
        var index = new Dictionary<string, string>(midBackupDecisions.Count, StringComparer.Ordinal);
        foreach (var (key, _) in midBackupDecisions)
        {
            var logical = BackupPathNormalizer.ToLogicalPath(key);
            // Last write wins.
            index[logical] = key;
        }
        return index;
    }
}
