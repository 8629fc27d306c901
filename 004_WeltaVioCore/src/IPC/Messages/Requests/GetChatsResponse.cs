using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Paged conversation results plus total counts so callers can render
/// pagination and "load more" affordances.
/// </summary>
[MessageContract]
public class GetChatsResponse : ResponseBase
{
    /// <summary>
    /// Starts empty, never null.
    /// </summary>
    public List<ChatDto> Chats { get; set; } = new();
    /// <summary>
    /// PageCount and TotalCount come from the separate COUNT query, so they are filled only when
    /// IncludeTotalCount was set.
    /// </summary>
    public int PageIndex { get; set; }
    /// <summary>
    /// See PageIndex for when this is filled.
    /// </summary>
    public int PageCount { get; set; }
    /// <summary>
    /// See PageIndex for when this is filled.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Whether older conversations exist beyond this page, so the UI can stop offering
    /// "Show more" when the window is already at its start.
    /// </summary>
    public bool HasMore { get; set; }

    /// <summary>
    /// Conversations dormant past the window — a count-only nudge (never any chat's content).
    /// </summary>
    public int DormantCount { get; set; }

    /// <summary>
    /// The earliest dormant conversation's last-message date.
    /// </summary>
    public DateTime? EarliestDormantDate { get; set; }
}
