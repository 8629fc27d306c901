using System;
using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Json;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests
{
    [MessageContract]
    public class SearchMessagesResponse : ResponseBase
    {
        /// <summary>
        /// Newest first; each result carries one snippet, centred on its first match.
        /// </summary>
        public List<SearchResultDto> Results { get; set; } = new();

        /// <summary>
        /// True when a full page was returned and more matches were already available
        /// at query time — the caller should hold <see cref="NextCursor"/> and re-query with
        /// <see cref="SearchMessagesRequest.AfterId"/>/<see cref="SearchMessagesRequest.AfterDate"/> to get the next
        /// page. Read from a look-ahead row, so a result set whose size is an exact multiple of the
        /// page size doesn't grow a spurious empty trailing page on the client. A chat appended to
        /// mid-walk can still surface past a slot the caller already saw.
        /// </summary>
        public bool HasMore { get; set; }

        /// <summary>Cursor of the last returned key ("date-id" — key fields are yyyyMMdd with a
        /// numeric tiebreak, both integers, no hyphen) when <see cref="HasMore"/> is set.</summary>
        public string? NextCursor { get; set; }

        /// <summary>
        /// Set together with NextCursor, so the client can feed it straight back as AfterDate.
        /// </summary>
        public DateTime? NextCursorDate { get; set; }
    }
}
