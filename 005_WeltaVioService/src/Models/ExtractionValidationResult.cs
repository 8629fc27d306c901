namespace WeltaVio.Service.Models;

/// <summary>
/// Result of validating that a previous backup's data were reported as WeltaVio-extracted.
/// </summary>
public sealed class ExtractionValidationResult
{
    /// <summary>
    /// Whether the extraction was successful based on all validation criteria.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// List of all validation errors encountered.
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Number of chats reported as extracted by iOS database.
    /// </summary>
    public int IosChatsCount { get; set; }

    /// <summary>
    /// Number of chats reported as extracted by WeltaVio.
    /// </summary>
    public int ExtractedChatsCount { get; set; }

    /// <summary>
    /// Number of messages reported as extracted by iOS database.
    /// </summary>
    public int IosMessagesCount { get; set; }

    /// <summary>
    /// Number of messages reported as extracted by WeltaVio.
    /// </summary>
    public int ExtractedMessagesCount { get; set; }

    /// <summary>
    /// Number of contacts reported as extracted by iOS database (from source data).
    /// </summary>
    public int IosContactsCount { get; set; }

    /// <summary>
    /// Number of contacts reported as extracted by WeltaVio.
    /// </summary>
    public int ExtractedContactsCount { get; set; }
}
