using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Re-checks stored integrity records against the current data before the denormalized counters are rebuilt.
/// </summary>
public interface IIntegrityReAuditor
{
    /// <summary>
    /// Must run before denormalized counters are rebuilt, so the counters reflect the re-checked
    /// integrity records.
    /// </summary>
    Task<IntegrityReAuditResult> ReAuditAsync(SqliteConnection connection, CancellationToken cancellationToken);
}
