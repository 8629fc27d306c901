namespace WeltaVio.Core.Models;

/// <summary>
/// Comprehensive metrics for extraction operation performance and resource usage.
/// Tracks timing, index efficiency, change detection, and system resource consumption.
/// </summary>
public class ExtractionMetrics
{
    /// <summary>
    /// Total duration of the complete extraction operation.
    /// </summary>
    public System.TimeSpan TotalDuration { get; set; }

    /// <summary>
    /// Duration spent locating chat database in device backup.
    /// </summary>
    public System.TimeSpan LocatingChatDatabaseDuration { get; set; }

    /// <summary>
    /// Duration spent extracting message data from database.
    /// </summary>
    public System.TimeSpan MessageExtractionDuration { get; set; }

    /// <summary>
    /// Duration spent extracting conversation data from database.
    /// </summary>
    public System.TimeSpan ConversationExtractionDuration { get; set; }

    /// <summary>
    /// Duration spent extracting attachment data from database.
    /// </summary>
    public System.TimeSpan AttachmentExtractionDuration { get; set; }

    /// <summary>
    /// Duration spent extracting contact data from database.
    /// </summary>
    public System.TimeSpan ContactExtractionDuration { get; set; }

    /// <summary>
    /// Duration spent comparing old and new extraction to detect deletions.
    /// </summary>
    public System.TimeSpan DeletionDetectionDuration { get; set; }

    /// <summary>
    /// Duration spent updating search indexes after extraction.
    /// </summary>
    public System.TimeSpan IndexUpdateDuration { get; set; }

    /// <summary>
    /// Peak memory usage during any stage of extraction in bytes.
    /// </summary>
    public long PeakMemoryBytes { get; set; }

    /// <summary>
    /// Average memory usage across the extraction operation in bytes.
    /// </summary>
    public long AverageMemoryBytes { get; set; }

    /// <summary>
    /// Total number of messages processed (both new and updated) during this extraction.
    /// </summary>
    public long TotalMessagesProcessed { get; set; }

    /// <summary>
    /// Total number of conversations processed during this extraction.
    /// </summary>
    public long TotalConversationsProcessed { get; set; }

    /// <summary>
    /// Total number of attachments processed during this extraction.
    /// </summary>
    public long TotalAttachmentsProcessed { get; set; }

    /// <summary>
    /// Total number of contacts processed during this extraction.
    /// </summary>
    public long TotalContactsProcessed { get; set; }

    /// <summary>
    /// Number of messages detected as deleted from device during this extraction.
    /// </summary>
    public long MessagesDeleted { get; set; }

    /// <summary>
    /// Number of conversations detected as deleted during this extraction.
    /// </summary>
    public long ConversationsDeleted { get; set; }

    /// <summary>
    /// Extraction speed calculated as messages per second during this operation.
    /// </summary>
    public double MessagesPerSecond =>
        TotalDuration.TotalSeconds > 0
            ? TotalMessagesProcessed / TotalDuration.TotalSeconds
            : 0;

    /// <summary>
    /// Timestamp when extraction started.
    /// </summary>
    public System.DateTime StartedAt { get; set; }

    /// <summary>
    /// Timestamp when extraction completed (null if still in progress or failed).
    /// </summary>
    public System.DateTime? CompletedAt { get; set; }
}
