namespace WeltaVio.Core.Models;

/// <summary>
/// Comprehensive extraction report with structured data for programmatic consumption.
/// Generated after message extraction completes successfully or fails.
/// </summary>
public class MessageExtractionReport
{
    /// <summary>
    /// Device UDID.
    /// </summary>
    public required string DeviceUdid { get; init; }

    /// <summary>
    /// Device name.
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// Phase start timestamp (UTC).
    /// </summary>
    public required DateTime StartedAt { get; init; }

    /// <summary>
    /// Phase completion timestamp (UTC).
    /// </summary>
    public required DateTime CompletedAt { get; init; }

    /// <summary>
    /// Total duration in seconds.
    /// </summary>
    public required double DurationSeconds { get; init; }

    /// <summary>
    /// Result: "completed" or "failed".
    /// </summary>
    public required string Result { get; init; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Message extraction statistics.
    /// </summary>
    public required MessageStatistics Messages { get; init; }

    /// <summary>
    /// Placeholder creation statistics.
    /// </summary>
    public required PlaceholderStatistics Placeholders { get; init; }

    /// <summary>
    /// Foreign key violation statistics.
    /// </summary>
    public required ForeignKeyViolationReport ForeignKeyViolations { get; init; }

    /// <summary>
    /// Checkpoint information.
    /// </summary>
    public required CheckpointInfo Checkpoint { get; init; }
}

/// <summary>
/// Message extraction statistics.
/// </summary>
public class MessageStatistics
{
    /// <summary>
    /// Total messages extracted from chat.db.
    /// </summary>
    public required int Extracted { get; init; }

    /// <summary>
    /// Messages inserted into WeltaVio database.
    /// </summary>
    public required int Inserted { get; init; }

    /// <summary>
    /// Messages updated in WeltaVio database.
    /// </summary>
    public required int Updated { get; init; }

    /// <summary>
    /// Messages left unchanged in WeltaVio database.
    /// </summary>
    public required int Unchanged { get; init; }

    /// <summary>
    /// Messages skipped (validation failures or already processed).
    /// </summary>
    public required int Skipped { get; init; }

    /// <summary>
    /// Messages excluded due to orphaned conversation references.
    /// </summary>
    public required int Orphaned { get; init; }
}

/// <summary>
/// Placeholder creation statistics.
/// </summary>
public class PlaceholderStatistics
{
    /// <summary>
    /// Placeholder conversations created.
    /// </summary>
    public required int Conversations { get; init; }

    /// <summary>
    /// Placeholder contacts created.
    /// </summary>
    public required int Contacts { get; init; }
}

/// <summary>
/// Foreign key violation report.
/// </summary>
public class ForeignKeyViolationReport
{
    /// <summary>
    /// Total violation count.
    /// </summary>
    public required int TotalCount { get; init; }

    /// <summary>
    /// Count of violations referencing missing conversations.
    /// </summary>
    public required int ConversationViolations { get; init; }

    /// <summary>
    /// Count of violations referencing missing senders.
    /// </summary>
    public required int SenderViolations { get; init; }

    /// <summary>
    /// Sample violation records.
    /// </summary>
    public required List<ForeignKeyViolationSample> Samples { get; init; }

    /// <summary>
    /// Unique sender IDs causing violations (for placeholder creation).
    /// </summary>
    public required List<string> UniqueSenderIds { get; init; }
}

/// <summary>
/// Foreign key violation sample.
/// </summary>
public class ForeignKeyViolationSample
{
    /// <summary>
    /// Message ID (WeltaVio internal format).
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Chat ID.
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// Sender contact ID causing the violation.
    /// </summary>
    public required string SenderContactId { get; init; }
}

/// <summary>
/// Checkpoint information.
/// </summary>
public class CheckpointInfo
{
    /// <summary>
    /// Checkpoint ID.
    /// </summary>
    public required string CheckpointId { get; init; }

    /// <summary>
    /// Checkpoint creation timestamp (UTC).
    /// </summary>
    public required DateTime CreatedAt { get; init; }
}
