using WeltaVio.Core.Models;

namespace WeltaVio.Service.Models;

/// <summary>
/// Result of a bulk insert operation with tracking of inserted, updated, and unchanged records.
/// </summary>
public class BulkInsertResult
{
    /// <summary>
    /// Number of new records inserted.
    /// </summary>
    public required int InsertedCount { get; init; }

    /// <summary>
    /// Number of existing records updated.
    /// </summary>
    public required int UpdatedCount { get; init; }

    /// <summary>
    /// Number of records that already existed with identical data.
    /// </summary>
    public required int UnchangedCount { get; init; }

    /// <summary>
    /// Capped list of foreign key violation samples (max 10).
    /// </summary>
    public required List<ForeignKeyViolationSample> ForeignKeyViolations { get; init; }

    /// <summary>
    /// Count of non-FK database errors.
    /// </summary>
    public required int OtherErrorCount { get; init; }
}
