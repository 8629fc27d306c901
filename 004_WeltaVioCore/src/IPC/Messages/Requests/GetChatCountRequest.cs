namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>Counts the chats matching the conversation-listing filters.</summary>
public class GetChatCountRequest : DeviceQueryRequest
{
    /// <summary>Hide chats the device deleted in full (the shipped default).</summary>
    public bool ExcludeFullyDeletedChats { get; set; } = true;

    /// <summary>Hide the synthetic <c>Unknown</c> chat — the orphaned-message bucket.</summary>
    public bool ExcludeUnknown { get; set; } = true;

    /// <summary>
    /// Defaults to names and content, matching the listing request so that counts and pages agree.
    /// </summary>
    public SearchScope SearchScope { get; set; } = SearchScope.NamesAndContent;

    /// <summary>
    /// Null means no window floor. InvertWindow only has meaning when this is set.
    /// </summary>
    public DateTime? WindowStart { get; set; }

    /// <summary>
    /// Invert <see cref="WindowStart"/>: count only the chats <em>outside</em> the window.
    /// </summary>
    public bool InvertWindow { get; set; }
}
