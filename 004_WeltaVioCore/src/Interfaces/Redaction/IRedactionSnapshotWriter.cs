namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Records the rules, manual spans, whole-message marks, and exceptions that produced an export — keyed by the export-log entry's UUID. Scoped to this one responsibility so consumers don't pull in the full <see cref="IRedactionRuleService"/> + <see cref="IRedactionResolutionService"/> surface already in constructors, while keeping <see cref="IRedactionRuleService"/> as the complete service contract.
/// </summary>
public interface IRedactionSnapshotWriter
{
    /// <summary>Records the applied set at export time, keyed by the export-log entry's UUID.</summary>
    Task SnapshotAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default);
}
