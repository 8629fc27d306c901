namespace WeltaVio.Core.Models;

/// <summary>
/// Checkpoint state for resuming interrupted extractions.
/// </summary>
public class ExtractionState
{
    /// <summary>
    /// Unique checkpoint ID.
    /// </summary>
    public required string CheckpointId { get; set; }

    /// <summary>
    /// UDID of the device being backed up.
    /// </summary>
    public required string DeviceUdid { get; set; }

    /// <summary>
    /// Path to the backup directory.
    /// </summary>
    public required string BackupPath { get; set; }

    /// <summary>
    /// When this checkpoint was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Current phase of extraction.
    /// </summary>
    public ExtractionPhase Phase { get; set; }

    // Message integrity tracking
    /// <summary>
    /// Total number of messages to process.
    /// Set when message extraction begins, used for progress reporting.
    /// </summary>
    public long TotalMessages { get; set; }

    /// <summary>
    /// Number of messages successfully processed so far.
    /// Updated after each batch transaction commits.
    /// </summary>
    public long ProcessedMessages { get; set; }

    /// <summary>
    /// ROWID of the last successfully processed message.
    /// Used to resume from batch boundary if extraction is interrupted.
    /// Null if extraction hasn't started or no messages were processed.
    /// </summary>
    public long? LastProcessedMessageRowId { get; set; }

    // Conversation extraction tracking
    /// <summary>Total conversations to process (iMessage + SMS).</summary>
    public long TotalConversations { get; set; }

    /// <summary>Number of conversations processed so far.</summary>
    public long ProcessedConversations { get; set; }

    /// <summary>ROWID of last processed chat (for resume).</summary>
    public long? LastProcessedConversationRowId { get; set; }

    // Attachment extraction tracking
    /// <summary>Total attachments to copy.</summary>
    public long TotalAttachments { get; set; }

    /// <summary>Number of attachments copied so far.</summary>
    public long ProcessedAttachments { get; set; }

    /// <summary>ROWID of last copied attachment (for resume).</summary>
    public long? LastProcessedAttachmentRowId { get; set; }

    // Contact extraction tracking
    /// <summary>Total contacts to process (from Manifest.db contact domain).</summary>
    public long TotalContacts { get; set; }

    /// <summary>Number of contacts processed so far.</summary>
    public long ProcessedContacts { get; set; }

    /// <summary>ROWID of last processed contact (for resume).</summary>
    public long? LastProcessedContactRowId { get; set; }

    // Deletion detection and synthesis
    /// <summary>
    /// Flag indicating deletion detection completed.
    /// Must complete before extraction is marked Complete.
    /// </summary>
    public bool DeletionDetectionComplete { get; set; }

    /// <summary>
    /// Flag indicating search index update completed.
    /// Must complete before extraction is marked Complete.
    /// </summary>
    public bool IndexUpdateComplete { get; set; }

    /// <summary>
    /// Extraction performance metrics captured during sub-phased progress reporting.
    /// </summary>
    public ExtractionMetrics? Metrics { get; set; }
}

/// <summary>
/// A named sub-phase of an extraction that spans a percent band
/// (<see cref="StartPercent"/> to <see cref="EndPercent"/>) on the overall progress bar.
/// </summary>
public readonly record struct ExtractionSubPhase(string Name, double StartPercent, double EndPercent)
{
    /// <summary>
    /// The overall percent at <paramref name="fraction"/> (0 to 1) of the way through the band.
    /// </summary>
    public double AggregateAt(double fraction) => StartPercent + (fraction * (EndPercent - StartPercent));

    /// <summary>
    /// Validates the percent-band ranges.
    ///
    /// Precondition: <c>0 ≤ StartPercent &lt; EndPercent ≤ 100</c>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when StartPercent is negative or >= 100.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when EndPercent is nonpositive or > 100.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// Thrown when EndPercent is less than or equal to StartPercent.
    /// </exception>
    public void Validate()
    {
        // Each bound is checked on its own before the pair, so a band such as (-5, 50) reports
        // StartPercent as the bad argument rather than the ordering. StartPercent may be 0 but
        // never 100, since a band must still have room to end above it.
        if (StartPercent < 0 || StartPercent >= 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(StartPercent), StartPercent, "StartPercent must be in [0, 100).");
        }

        // EndPercent may reach 100 but never 0, so the last band of a run can close the bar and no
        // band ends at the bar's start. Together with the check below, (0, 100) is the widest band
        // and (40, 40) is rejected.
        if (EndPercent <= 0 || EndPercent > 100)
        {
            throw new ArgumentOutOfRangeException(
                nameof(EndPercent), EndPercent, "EndPercent must be in (0, 100].");
        }

        // The bounds checks alone would let (60, 30) through, so this rejects reversed and
        // zero-width bands. A zero-width band would give a sub-phase no share of the bar.
        if (EndPercent <= StartPercent)
        {
            // Thrown as ArgumentException, not out of range, because neither value is bad alone;
            // only the pair is. Callers catching ArgumentException see both cases.
            throw new ArgumentException(
                $"EndPercent ({EndPercent}) must be greater than StartPercent ({StartPercent}).");
        }
    }
}
