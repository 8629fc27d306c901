namespace WeltaVio.Core.Models;

/// <summary>
/// Filtering criteria for messages.
/// </summary>
/// <remarks>
/// All filters are independent - they can be combined freely.
/// A null filter means "no filtering".
/// </remarks>
public class MessageFilter
{
    /// <summary>
    /// MessageType values to INCLUDE.
    /// null = include all types (except excluded ones).
    /// </summary>
    public List<int>? IncludeMessageTypes { get; set; }

    /// <summary>
    /// MessageType values to EXCLUDE.
    /// null or empty = no exclusions.
    /// </summary>
    public List<int>? ExcludeMessageTypes { get; set; }

    /// <summary>
    /// Service types to INCLUDE ("iMessage", "SMS").
    /// null = include all services.
    /// </summary>
    public List<string>? IncludeServiceTypes { get; set; }

    /// <summary>
    /// Text to search for in message content (null = no text filtering).
    /// </summary>
    public string? SearchText { get; set; }

    /// <summary>
    /// Filter by sender name (null = all senders).
    /// </summary>
    public string? SenderName { get; set; }

    /// <summary>
    /// Start date for messages.
    /// null = no start date filtering.
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// End date for messages.
    /// null = no end date filtering.
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Filter for messages with attachments.
    /// null = include all messages (with and without attachments).
    /// true = only messages with attachments.
    /// false = exclude messages with attachments.
    /// </summary>
    public bool? HasAttachments { get; set; }
}
