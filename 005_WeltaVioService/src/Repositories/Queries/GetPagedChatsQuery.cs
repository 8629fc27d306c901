/*
 * Pages through chats from vw_ChatWithDisplayName, joined with per-chat integrity data. BaseQuery
 * is also reused by the by-ID lookup, and MapChat turns each row into a ChatDto. The constructor
 * writes the request's exclusion flags onto the request as a WHERE clause.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.Repositories.Queries;

/// <summary>
/// Query implementation for fetching paginated chats.
/// </summary>
public class GetPagedChatsQuery : PagedQuery<ChatDto>
{
    #region Methods

    internal static ChatDto MapChat(SqliteDataReader reader)
    {
        var rawStatus = reader.Get<string?>("IntegrityStatus");
        // A chat with no ChatIntegrity row gets NULL here through the LEFT JOIN, and it is
        // reported as Unknown instead of being parsed.
        var status = rawStatus is null ? IntegrityStatus.Unknown : IntegrityStatusValues.FromDbValue(rawStatus);

        var rawMissing = reader.Get<long>("IntegrityMissingCount");
        // The missing count goes negative when extracted plus filtered rows exceed the source
        // count. For example, 100 - (90 + 5 + 10) = -5, which is clamped to 0.
        var missing = rawMissing < 0 ? 0 : rawMissing;

        return new ChatDto
        {
            ChatId = reader.GetRequired<string>("ChatId"),
            DisplayName = reader.GetRequired<string>("DisplayName"),
            IsGroup = reader.GetRequired<bool>("IsGroup"),
            CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
            UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt"),
            LastMessage = reader.Get<string?>("LastMessage"),
            LastMessageDate = reader.Get<DateTime?>("LastMessageDate"),
            IsIMessage = reader.Get<bool?>("IsIMessage"),
            HasContact = reader.Get<bool>("HasContact"),
            MessageCount = reader.Get<int>("MessageCount"),
            HasPhoto = reader.Get<bool>("HasPhoto"),

            IntegrityStatus = status,
            IntegrityUnresolvedCount = reader.Get<long>("IntegrityUnresolvedCount"),
            IntegrityMissingCount = missing,
            IntegrityBundleContentCount = reader.Get<long>("IntegrityBundleContentCount"),
        };
    }
    #endregion

    /// <summary>
    /// Shared SELECT prefix used by both count and paged queries.
    /// Must include every column referenced by <see cref="MapChat"/>.
    /// </summary>
    internal static string BaseQuery =
        """
        SELECT
        v.ChatId, v.DisplayName, v.IsGroup, v.CreatedAt, v.UpdatedAt,
        v.LastMessageContent as LastMessage,
        v.LastMessageDate as LastMessageDate,
        v.LastMessageIsIMessage as IsIMessage,
        v.HasContact, v.MessageCount,
        v.PhotoContactId IS NOT NULL AS HasPhoto,
        ci.IntegrityStatus AS IntegrityStatus,
        COALESCE(ci.UnresolvedCount, 0) AS IntegrityUnresolvedCount,
        COALESCE(ci.BundleContentCount, 0) AS IntegrityBundleContentCount,
        COALESCE(
            ci.IosSourceCount - (ci.ExtractedCount + ci.FilteredReactionCount + ci.FilteredReplyCount),
            0
        ) AS IntegrityMissingCount
            FROM vw_ChatWithDisplayName v
            LEFT JOIN ChatIntegrity ci ON v.ChatId = ci.ChatId
        """;

    public GetPagedChatsQuery(GetChatsRequest request) : base(request, BaseQuery, "v.DisplayName")
    {
        // Each flag that is set adds one condition. With both set, the clause becomes
        // v.MessageCount > 0 AND v.HasContact = 1.
        var conditions = new System.Collections.Generic.List<string>();
        if (request.ExcludeFullyDeletedChats) conditions.Add("v.MessageCount > 0");
        if (request.ExcludeUnknown) conditions.Add("v.HasContact = 1");
        // When no flag is set, the request's WhereClause is left as it was. Otherwise it is
        // replaced, not extended.
        if (conditions.Count > 0)
            request.WhereClause = string.Join(" AND ", conditions);
    }

    public override ChatDto MapResult(SqliteDataReader reader)
    {
        // This calls MapChat, so the paged path and the by-ID path share one mapping.
        return MapChat(reader);
    }
}
