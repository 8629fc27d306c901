using WeltaVio.Core.Models;

namespace WeltaVio.Service.Models;

/// <summary>
/// Result of device extraction operation.
/// Includes resume support and detailed metrics for diagnostics.
/// </summary>
public class ExtractionResult
{
    /// <summary>
    /// Whether the extraction completed successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Device UDID that was extracted.
    /// </summary>
    public required string DeviceUdid { get; set; }

    /// <summary>
    /// Error message if extraction failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Exception details if extraction failed.
    /// </summary>
    public string? ExceptionDetails { get; set; }

    /// <summary>
    /// Final extraction phase reached.
    /// </summary>
    public ExtractionPhase FinalPhase { get; set; }

    /// <summary>
    /// Metrics for diagnostics.
    /// Always populated for compatibility with diagnostic bundle.
    /// </summary>
    public ExtractionMetrics? Metrics { get; set; }

    /// <summary>
    /// If resumed, the checkpoint ID that was restored.
    /// </summary>
    public string? ResumedFromCheckpointId { get; set; }

    /// <summary>
    /// Whether the extraction was cancelled by the user.
    /// </summary>
    public bool WasCancelled { get; set; }

    /// <summary>
    /// Count of new message rows imported in this extraction.
    /// </summary>
    public long MessagesAdded { get; set; }

    /// <summary>
    /// Count of pre-existing lost-message rows refreshed from this extraction.
    /// </summary>
    public long MessagesUpdated { get; set; }

    /// <summary>
    /// Count of new conversation rows imported in this extraction.
    /// </summary>
    public long ConversationsAdded { get; set; }

    /// <summary>
    /// Count of pre-existing lost-conversation rows refreshed from this extraction.
    /// </summary>
    public long ConversationsUpdated { get; set; }

    /// <summary>
    /// Count of attachments added to the cryptographic store during this extraction.
    /// </summary>
    public long AttachmentsAdded { get; set; }

    /// <summary>
    /// Count of contacts added to the cryptographic store during this extraction.
    /// </summary>
    public long ContactsAdded { get; set; }
}
