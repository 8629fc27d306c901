namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Re-resolves every unresolved-integrity row against the decoder.
/// Use when the decoder has been updated and previously-failing rows may now succeed.
/// </summary>
public interface IIntegrityReAuditor
{
    /// <summary>
    /// Commits its changes in a single transaction, so a failed pass leaves stored messages and
    /// integrity figures as they were.
    /// </summary>
    Task<IntegrityReAuditResult> ReAuditAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        CancellationToken cancellationToken);
}

/// <summary>
/// Aggregated metrics from one re-audit pass.
/// </summary>
public sealed record IntegrityReAuditResult(
    int ScannedRows,
    int HealedRows,
    int StillUnresolvedRows,
    IReadOnlyCollection<string> AffectedChatIds);
