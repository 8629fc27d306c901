using System;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests
{
    /// <summary>
    /// Full-history case-insensitive substring search (the "Locate" feature) over a chat
    /// (<see cref="ChatId"/>), a ","-separated union of chats, or every message when empty,
    /// unioned with the per-view hidden-old-message matches.
    /// Results carry one snippet centred on the first match and the match column set.
    /// Paged: the conversation-wide find gets thousands of matches, so the service returns
    /// chronological pages of <see cref="PageSize"/> newest-first and releases the next page when
    /// the caller scrolls to the end. A full page sets <see cref="SearchMessagesResponse.HasMore"/>
    /// and <see cref="SearchMessagesResponse.NextCursor"/> ("date-id"); the client chains the next
    /// request through <see cref="AfterDate"/>/<see cref="AfterId"/>.
    /// </summary>
    [MessageContract(ResponseType = typeof(SearchMessagesResponse))]
    public class SearchMessagesRequest : DeviceQueryRequest
    {
        /// <summary>Largest accepted page size — clamps the request at the handler, mirroring the
        /// client's <c>PAGE_SIZE</c> so an over-size value can't stall the page.</summary>
        public const int MaxPageSize = 200;
        /// <summary>Fallback page size when the request doesn't set one (mirrors the client's
        /// <c>PAGE_SIZE</c>).</summary>
        public const int DefaultPageSize = 50;

        /// <summary>
        /// Matched as a case-insensitive substring over the full history.
        /// </summary>
        public string Query { get; set; } = string.Empty;

        /// <summary>Chat scope — one id or a ","-separated union.</summary>
        public string? ChatId { get; set; }

        /// <summary>Matches per page.</summary>
        public int PageSize { get; set; } = DefaultPageSize;

        /// <summary>Cursor underlying fields — both must be present to continue past a page (see the
        /// conversation set's page model).
        /// Sort/projection deliberately ignored: results are newest-first and
        /// match-shaped, not hydrated MessageDtos.</summary>
        public string? AfterId { get; set; }

        /// <summary>
        /// Must be paired with AfterId; one without the other does not continue past a page.
        /// </summary>
        public DateTime? AfterDate { get; set; }

        public MessageFilter? Filter { get; set; }
    }
}
