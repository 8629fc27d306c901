using System;
using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Json;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests
{
    /// <summary>
    /// Paged message history for a chat. The handler clamps <see cref="PagedQueryRequest.PageSize"/> so the JSON
    /// response stays below the IPC frame-size cap; chats with pervasive media (e.g. ~88 KB per
    /// image thumbnail) can only fit a handful of rows per response, so callers paginate via
    /// <see cref="PagedQueryRequest.PageIndex"/> rather than asking for an unbounded history fetch.
    /// <see cref="ChatId"/> may name a single chat or a ","-separated union of chats (the same
    /// convention <see cref="SearchMessagesRequest.ChatId"/> uses): the handler resolves them to
    /// the union of their chats, so the "Me" thread loads Me-1 and Me-0 together.
    /// </summary>
    [MessageContract(ResponseType = typeof(GetMessagesResponse))]
    public class GetMessagesRequest : PagedQueryRequest
    {
        /// <summary>
        /// One chat id or a ","-separated union of ids; the handler loads the union of those chats
        /// as one history.
        /// </summary>
        public string ChatId { get; set; } = string.Empty;

        public MessageFilter? Filter { get; set; }

        /// <summary>
        /// Full projections are the ones that also carry EffectiveWindowStart in the response.
        /// </summary>
        public MessageProjection Projection { get; set; }

        public bool LoadReactionDetails { get; set; }

        /// <summary>
        /// Optional anchor message; null means paging follows PageIndex alone.
        /// </summary>
        public string? ScrollToMessageId { get; set; }

        /// <summary>
        /// Deleted rows are left out unless this is set.
        /// </summary>
        public bool IncludeDeleted { get; set; }
    }

    [MessageContract]
    public class GetMessagesResponse : ResponseBase
    {
        /// <summary>
        /// May hold fewer rows than the requested PageSize, because the handler clamps the size to
        /// keep the JSON below the IPC frame cap.
        /// </summary>
        public List<MessageDto> Messages { get; set; } = new();

        public int PageIndex { get; set; }

        /// <summary>
        /// Callers stop paging once PageIndex reaches PageCount, rather than asking for the whole
        /// history at once.
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>
        /// The owner's history-hiding cutoff for this chat, when one applies. Present on Full
        /// projections so the client renders the notice from the same page data it already has,
        /// no extra round trip and no notice-before-content race.
        /// </summary>
        public DateTime? EffectiveWindowStart { get; set; }
    }
}
