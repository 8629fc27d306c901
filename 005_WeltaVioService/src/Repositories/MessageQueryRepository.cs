/*
 * Reads chats, messages, attachments, contacts, reactions and full-text search hits from a
 * device's SQLite store and maps the rows into DTOs. Most reads get a connection from the base
 * Repository, return an empty result when there is none, open it and run ExecutePragma. They then
 * bind named parameters and execute through the base helpers with an operation name. Private
 * static builders assemble the SQL from constant fragments and FilterSpecVisitor clauses, and each
 * optional clause they add needs its caller to bind the matching parameter under the same
 * condition. Message pages follow a fixed order: resolve a serveable projection, count, locate the
 * page, fetch, then map with that projection's mapper.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Caching;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Repositories.Queries;

namespace WeltaVio.Service.Repositories;

public class MessageQueryRepository : Repository, IMessageQueryRepository
{
    private readonly DatabaseQueryLogger _queryLogger;
    /// <summary>
    /// Optional. When the repository is built without a path resolver,
    /// GetMessageContentForChatAsync returns an empty list instead of reading any file.
    /// </summary>
    private readonly IDevicePathResolver? _pathResolver;

    // Search result snippet: up to 20 tokens
    private const int DefaultFtsSnippetLength = 20;
    /// <summary>
    /// The three snippet markers are spliced inside single-quoted SQL literals in
    /// BuildSearchMessagesQuery, so none of them may contain a single quote. They appear literally
    /// in the Snippet column around each matched term.
    /// </summary>
    private const string SnippetStartTag = "<b>";
    private const string SnippetEndTag = "</b>";
    private const string SnippetEllipsis = "...";

    // Chat search predicates for the denormalized `vw_ChatWithDisplayName` view.
    // The content match correlates back to the Messages table through Messages_fts.
    internal const string ChatContentMatchExistsClause =
        "v.ChatId IN (SELECT m2.ChatId FROM Messages_fts fts2 JOIN Messages m2 ON m2.MessageId = fts2.MessageId WHERE m2.IsDeleted = 0 AND fts2.Messages_fts MATCH @FtsQuery)";

    internal const string ChatIdentifierMatchExistsClause =
        "EXISTS (SELECT 1 FROM Chat_Contact cc2 JOIN ContactIdentifiers ci_id2 ON ci_id2.ContactId = cc2.ContactId WHERE cc2.ChatId = v.ChatId AND cc2.IsDeleted = 0 AND ci_id2.Identifier LIKE @SearchFilter)";

    // Per-chat sync-integrity verdict columns joined from the ChatIntegrity
    // cache table. Nullable straight out of the LEFT JOIN below (no
    // ChatIntegrity row for the chat yet).
    private const string ChatIntegrityColumnsSql =
        ", ci.IntegrityStatus AS IntegrityStatus, COALESCE(ci.UnresolvedCount, 0) AS IntegrityUnresolvedCount, COALESCE(ci.BundleContentCount, 0) AS IntegrityBundleContentCount, COALESCE(ci.IosSourceCount - (ci.ExtractedCount + ci.FilteredReactionCount + ci.FilteredReplyCount), 0) AS IntegrityMissingCount";
    /// <summary>
    /// This join is appended after the FROM clause together with ChatIntegrityColumnsSql. Because
    /// it is a LEFT JOIN, a chat with no ChatIntegrity row is still listed, with a null
    /// IntegrityStatus and the three counts coalesced to 0. Worked missing count: IosSourceCount
    /// 10, ExtractedCount 7, FilteredReactionCount 1 and FilteredReplyCount 1 give 10 - 9 = 1. If
    /// any of those four is null, the subtraction is null and the column reads 0.
    /// </summary>
    private const string ChatIntegrityJoinSql =
        " LEFT JOIN ChatIntegrity ci ON v.ChatId = ci.ChatId";

    // Time-window filter for the conversation list: the window is a date
    // cutoff (@WindowStart); the dormant clause is its complement.
    internal const string ChatWindowClause =
        " AND v.LastMessageDate IS NOT NULL AND v.LastMessageDate >= @WindowStart";
    internal const string ChatDormantClause =
        " AND (v.LastMessageDate IS NULL OR v.LastMessageDate < @WindowStart)";

    // Returned by BuildFtsQuery when no token survives sanitization.
    private const string NeverMatchesFtsQuery = "\"\"";

    /// <summary>
    /// How many parent ios_guids are looked up per reaction-detail query.
    /// </summary>
    private const int ReactionDetailsBatchSize = 500;

    /// <summary>
    /// Reads the raw content of every non-deleted message of a chat, straight from the
    /// device database opened read-only on its own connection.
    /// </summary>
    [LogException]
    public async Task<IReadOnlyList<(string MessageId, string BodyText)>> GetMessageContentForChatAsync(
        string deviceUdid,
        string chatId,
        CancellationToken cancellationToken = default,
        DateTime? windowStart = null)
    {
        // Both identifiers are checked before the resolver, so blank input throws
        // ArgumentException even when no resolver was supplied.
        if (string.IsNullOrWhiteSpace(deviceUdid))
            throw new ArgumentException("DeviceUdid cannot be null or empty.", nameof(deviceUdid));
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ArgumentException("ChatId cannot be null or empty.", nameof(chatId));
        // With no resolver, or no file at the resolved path, the caller gets the same empty list
        // as for a chat that has no messages.
        if (_pathResolver is null)
            return Array.Empty<(string, string)>();

        var dbPath = _pathResolver.GetDatabasePath(deviceUdid);
        if (!File.Exists(dbPath))
            return Array.Empty<(string, string)>();

        // This builds its own connection rather than using the base GetConnection, so the device
        // is chosen by deviceUdid alone. Mode=ReadOnly makes SQLite refuse writes on this
        // connection.
        var connectionString = $"Data Source={dbPath};Mode=ReadOnly";
        // The connection, command and reader declared with await using are disposed in reverse
        // order of declaration, whether the method returns or throws.
        await using var conn = new SqliteConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using (var pragmaCmd = conn.CreateCommand())
        {
            // busy_timeout makes SQLite wait up to 5000 ms for a lock held by another connection,
            // instead of failing at once with a busy error.
            pragmaCmd.CommandText = "PRAGMA busy_timeout = 5000;";
            await pragmaCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var cmd = conn.CreateCommand();
        // The window condition is appended only when windowStart has a value, and BindWindowStart
        // binds @WindowStart under the same test. Keep the two tests identical so the clause never
        // runs without its value. There is no ORDER BY, so the rows come back in whatever order
        // SQLite produces.
        cmd.CommandText = """
            SELECT MessageId, Content
            FROM Messages
            WHERE ChatId = @chatId AND IsDeleted = 0
            """ + (windowStart.HasValue ? " AND MessageDate >= @WindowStart" : string.Empty);
        cmd.Parameters.AddWithValue("@chatId", chatId);
        BindWindowStart(cmd, windowStart);
        var results = new List<(string MessageId, string BodyText)>();

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // MessageId is read with GetRequired and Content with the nullable Get. A null Content
            // is turned into an empty string, so every returned BodyText is non-null.
            var messageId = reader.GetRequired<string>("MessageId");
            var content = reader.Get<string?>("Content") ?? string.Empty;
            results.Add((messageId, content));
        }
        return results;
    }

    /// <summary>
    /// This constructor has no path resolver and forwards null, so on such an instance
    /// GetMessageContentForChatAsync returns an empty list once its arguments pass validation.
    /// </summary>
    public MessageQueryRepository(
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        ILogger<MessageQueryRepository> logger,
        DatabaseQueryLogger queryLogger)
        : this(contextAccessor, connectionFactory, logger, queryLogger, null)
    {
    }

    /// <summary>
    /// queryLogger is mandatory and a null value throws ArgumentNullException. pathResolver may be
    /// null. The base constructor receives the class name.
    /// </summary>
    public MessageQueryRepository(
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        ILogger<MessageQueryRepository> logger,
        DatabaseQueryLogger queryLogger,
        IDevicePathResolver? pathResolver)
        : base(contextAccessor, connectionFactory, logger, nameof(MessageQueryRepository))
    {
        _queryLogger = queryLogger ?? throw new ArgumentNullException(nameof(queryLogger));
        _pathResolver = pathResolver;
    }

    /// <summary>
    /// Returns up to PageSize + 1 chats for one page of the conversation list. Paging is
    /// keyset-based when the request carries the cursor for its sort order, and offset-based
    /// otherwise. The builder choice, the offset and the parameters bound below must all agree on
    /// which mode is in use.
    /// </summary>
    [LogException]
    public async Task<List<ChatDto>> GetChats(GetChatsRequest request, CancellationToken cancel = default)
    {
        // Validate parameters
        if (request.PageSize <= 0)
        {
            // This is checked before any connection is opened. A PageSize of 0 would otherwise
            // still read one row, because of the look-ahead row.
            throw new ArgumentException("Page size must be positive", nameof(request.PageSize));
        }

        try
        {
            // When the base class returns no connection, the method returns an empty list without
            // logging.
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<ChatDto>();
            }

            await connection.OpenAsync(cancel);
            ExecutePragma(connection);

            // The keyset test looks at a different cursor for each sort order: alphabetical needs
            // AfterName, and most recent needs AfterChatId. When that cursor is set, PageIndex is
            // ignored.
            var useKeyset = request.SortBy == ConversationSortOrder.Alphabetical
                ? !string.IsNullOrEmpty(request.AfterName)
                : !string.IsNullOrEmpty(request.AfterChatId);

            // In keyset mode offset is null, and that null is also what tells the builders to emit
            // the keyset form. Otherwise PageIndex 2 with PageSize 50 gives OFFSET 100.
            var offset = useKeyset ? (int?)null : request.PageIndex * request.PageSize;
            var applyWindow = request.WindowStart.HasValue;

            // The cursor value is passed only in keyset mode. The builders test it for null to
            // decide whether to add the keyset predicate but never splice it into the SQL, so
            // cursor values reach SQLite only through the parameters bound below.
            var query = request.SortBy == ConversationSortOrder.Alphabetical
                ? BuildChatQueryAlphabetical(
                    request.SearchFilter,
                    useKeyset ? request.AfterName : null,
                    offset,
                    excludeFullyDeletedChats: request.ExcludeFullyDeletedChats,
                    excludeUnknown: request.ExcludeUnknown,
                    searchScope: request.SearchScope,
                    applyWindow: applyWindow)
                : BuildChatQueryMostRecent(
                    request.SearchFilter,
                    useKeyset ? request.AfterChatId : null,
                    offset,
                    excludeFullyDeletedChats: request.ExcludeFullyDeletedChats,
                    excludeUnknown: request.ExcludeUnknown,
                    searchScope: request.SearchScope,
                    applyWindow: applyWindow);

            using var command = new SqliteCommand(query, connection);

            // @WindowStart goes through FormatChatDateBound as round-trip text, so the window
            // clause compares the view's date column against that text.
            if (applyWindow)
                command.Parameters.AddWithValue("@WindowStart", FormatChatDateBound(request.WindowStart));

            // One extra row tells the caller whether another page exists; the offset stays PageIndex * PageSize.
            command.Parameters.AddWithValue("@PageSize", request.PageSize + 1);

            // Bind LIKE parameter when search filter is provided
            if (!string.IsNullOrWhiteSpace(request.SearchFilter))
            {
                // The filter is wrapped in % on both sides, so "ann" matches any display name or
                // identifier containing it. SQLite LIKE ignores case for ASCII letters, and a % or
                // _ in the user's text also acts as a wildcard.
                command.Parameters.AddWithValue("@SearchFilter", $"%{request.SearchFilter}%");

                // Also bind the FTS query when scope is Content
                if (request.SearchScope == SearchScope.Content)
                {
                    // The raw filter goes through BuildFtsQuery, so characters such as
                    // parentheses, colons or asterisks become spaces before they reach MATCH.
                    command.Parameters.AddWithValue("@FtsQuery", BuildFtsQuery(request.SearchFilter));
                }
            }

            // Bind keyset parameters if using keyset pagination
            if (useKeyset)
            {
                if (request.SortBy == ConversationSortOrder.Alphabetical)
                {
                    // AfterName is non-null because useKeyset required it. If AfterChatId is
                    // absent, @AfterChatId is NULL, the tie-break v.ChatId > NULL is never true,
                    // and only names strictly after AfterName are returned.
                    command.Parameters.AddWithValue("@AfterName", request.AfterName!);
                    command.Parameters.AddWithValue("@AfterChatId", (object?)request.AfterChatId ?? DBNull.Value);
                }
                else
                {
                    // @BeforeDate becomes NULL when BeforeDate is absent, which selects the keyset
                    // branch for a boundary chat that has no date. AfterChatId is non-null here
                    // because its presence decided useKeyset.
                    command.Parameters.AddWithValue("@BeforeDate", FormatChatDateBound(request.BeforeDate));
                    command.Parameters.AddWithValue("@AfterChatId", request.AfterChatId!);
                }
            }
            else
            {
                // offset always has a value here, because it is null only in keyset mode.
                command.Parameters.AddWithValue("@Offset", offset!.Value);
            }

            // Both builders emit the same column list and aliases, so one mapper,
            // GetPagedChatsQuery.MapChat, serves either sort order.
            var results = await ExecuteReaderAsync(
                command,
                "GetChats",
                reader => GetPagedChatsQuery.MapChat(reader),
                cancel);

            LogDebug(Device, "Retrieved {Count} chats (keyset={Keyset})", results.Count, useKeyset);
            return results;
        }
        catch (OperationCanceledException)
        {
            // This handler comes before the general one so that cancellation is logged at debug
            // level and not as a failure. Both handlers rethrow.
            LogDebug(Device, "GetChats cancelled (client disconnected or request aborted)");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get chats");
            throw;
        }
    }

    /// <summary>
    /// Returns one page of a chat's messages in ascending date order, running every step on one
    /// connection. The projection is resolved first, because the count, position and page queries
    /// are all built for it. The count gives the page count, and PageIndex -1 becomes the last page
    /// or the page holding ScrollToMessageId. The page is then read by OFFSET, or, for the last
    /// page, by a descending tail read that is reversed afterwards.
    /// </summary>
    [LogException]
    public async Task<List<MessageData>> GetMessagesForChatAsync(GetMessagesRequest request, CancellationToken cancellationToken = default)
    {
        // Validate request parameters
        if (string.IsNullOrWhiteSpace(request.ChatId))
        {
            throw new ArgumentException("Chat ID cannot be null or empty", nameof(request.ChatId));
        }

        if (request.PageSize <= 0)
        {
            throw new ArgumentException("Page size must be positive", nameof(request.PageSize));
        }

        try
        {
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<MessageData>();
            }

            await connection.OpenAsync(cancellationToken);
            ExecutePragma(connection);

            // Filter.SearchText is used when it is non-null. Otherwise request.SearchFilter is
            // used, including when Filter itself is null.
            var searchFilter = request.Filter?.SearchText ?? request.SearchFilter;

            // Resolve what this database can actually serve before building any SQL: a
            // missing or unqueryable view falls back to the Full projection.
            var effectiveProjection = await ResolveServeableProjectionAsync(
                connection,
                request.Projection,
                request.IncludeDeleted);

            // The count, position and page queries are built from the same search text, filter,
            // projection and includeDeleted value. Their WHERE conditions must stay identical, or
            // page numbers and scroll positions will point at different rows.
            var countQuery = BuildMessagesCountQuery(searchFilter, request.Filter, effectiveProjection, request.IncludeDeleted);
            using (var countCmd = new SqliteCommand(countQuery, connection))
            {
                countCmd.Parameters.AddWithValue("@ChatId", request.ChatId);
                if (!string.IsNullOrWhiteSpace(searchFilter))
                {
                    countCmd.Parameters.AddWithValue("@SearchFilter", $"%{searchFilter}%");
                }
                AddFilterParameters(countCmd, request.Filter);
                // COUNT(*) comes back as a 64-bit integer and is narrowed to int.
                var totalCount = Convert.ToInt32(await ExecuteScalarAsync(countCmd, "GetMessagesForChatAsync", cancellationToken));

                // Zero rows still count as one page, so the last page index is 0 rather than -1.
                // With 101 messages and a PageSize of 50, ceil(2.02) gives 3 pages, indexes 0 to
                // 2.
                var pageCount = totalCount == 0
                    ? 1
                    : (int)Math.Ceiling((double)totalCount / request.PageSize);
                int resolvedPageIndex;

                if (request.PageIndex == -1)
                {
                    // Compute last page
                    int? scrollPageIndex = null;

                    // If ScrollToMessageId is supplied, find the target message's position
                    if (!string.IsNullOrWhiteSpace(request.ScrollToMessageId))
                    {
                        // The position query uses the same filters and the same MessageDate,
                        // MessageId ordering as the page query, so its 1-based row number maps
                        // straight to a page.
                        var positionQuery = BuildMessagePositionQuery(searchFilter, request.Filter, effectiveProjection, request.IncludeDeleted);
                        using var positionCmd = new SqliteCommand(positionQuery, connection);
                        positionCmd.Parameters.AddWithValue("@ChatId", request.ChatId);
                        positionCmd.Parameters.AddWithValue("@TargetMessageId", request.ScrollToMessageId);
                        if (!string.IsNullOrWhiteSpace(searchFilter))
                        {
                            positionCmd.Parameters.AddWithValue("@SearchFilter", $"%{searchFilter}%");
                        }
                        AddFilterParameters(positionCmd, request.Filter);
                        var positionResult = await ExecuteScalarAsync(positionCmd, "GetMessagesForChatAsync", cancellationToken);

                        // No row comes back when the target is absent, filtered out or not in this
                        // chat. The scalar is then null, scrollPageIndex stays null, and the last
                        // page is used.
                        if (positionResult != null && positionResult != DBNull.Value)
                        {
                            var position = Convert.ToInt64(positionResult);
                            if (position > 0)
                            {
                                // Position is 1-based, so one is subtracted before dividing. At
                                // PageSize 50, position 50 gives page 0, position 51 gives page 1
                                // and position 120 gives page 2.
                                scrollPageIndex = (int)((position - 1) / request.PageSize);
                            }
                        }
                        // If position is 0, message not found or is deleted - fall back to last page
                    }

                    resolvedPageIndex = scrollPageIndex ?? (pageCount - 1);
                }
                else
                {
                    // An explicit index is used as given. An index past the last page takes the
                    // OFFSET path and returns no rows.
                    resolvedPageIndex = request.PageIndex;
                }

                // The resolved index is stored back on the caller's request object, so after a -1
                // request the caller can read which page was served.
                request.PageIndex = resolvedPageIndex;

                // Tail fetch: when the target page is the chat's last page, read it in
                // descending order with a bare LIMIT instead of ascending with OFFSET;
                // the rows are reversed back to ascending order afterwards.
                var useTailFetch = totalCount > 0 && resolvedPageIndex == pageCount - 1;
                var tailSize = request.PageSize;

                if (useTailFetch)
                {
                    // Only the last page can be short. With 101 messages at PageSize 50 the
                    // remainder is 1, so the tail read takes the single newest message, the same
                    // row that OFFSET 100 LIMIT 50 would return. With 100 messages the remainder
                    // is 0 and the tail is a full 50.
                    var remainder = totalCount % request.PageSize;
                    tailSize = remainder == 0 ? request.PageSize : remainder;
                }

                // The reaction sender summary is probed against the display view for the
                // Display projection and against the Messages table otherwise.
                var previewNeedsRawColumns = effectiveProjection == MessageProjection.Display;
                // The probe's result is spliced into the SELECT list as it stands, so it must use
                // the alias passed here: "v" for the Display view, "m" for Messages. A null result
                // makes the builder select NULL AS ReactionSenderSummary instead.
                var reactionSenderSummaryProjection = await MessageColumnAvailability.ReactionSenderSummaryProjectionAsync(
                    connection,
                    previewNeedsRawColumns ? "v" : "m",
                    previewNeedsRawColumns ? DisplayViewName(request.IncludeDeleted) : "Messages");

                var messagesQuery = BuildMessagesForConversationQuery(
                    searchFilter,
                    request.Filter,
                    effectiveProjection,
                    descendingTail: useTailFetch,
                    reactionSenderSummaryProjection: reactionSenderSummaryProjection,
                    includeDeleted: request.IncludeDeleted);
                // Parameters are bound under the same conditions as for the count command.
                // @SearchFilter is bound only for non-blank search text, and the filter's own
                // parameters are bound through FilterSpecVisitor.
                using var command = new SqliteCommand(messagesQuery, connection);
                command.Parameters.AddWithValue("@ChatId", request.ChatId);
                if (!string.IsNullOrWhiteSpace(searchFilter))
                {
                    command.Parameters.AddWithValue("@SearchFilter", $"%{searchFilter}%");
                }
                AddFilterParameters(command, request.Filter);

                // The tail read has no OFFSET, so only @PageSize is bound, set to the tail size.
                // The ordinary read binds both @PageSize and @Offset.
                if (useTailFetch)
                {
                    command.Parameters.AddWithValue("@PageSize", tailSize);
                }
                else
                {
                    command.Parameters.AddWithValue("@PageSize", request.PageSize);
                    command.Parameters.AddWithValue("@Offset", resolvedPageIndex * request.PageSize);
                }

                // The mapper is chosen by the same effectiveProjection the SQL was built for.
                // Mapping a Display row with the Full mapper would ask for columns the query did
                // not select.
                var results = await ExecuteReaderAsync(
                    command,
                    "GetMessagesForChatAsync",
                    reader => MapMessageData(reader, effectiveProjection),
                    cancellationToken);

                // Only the tail read comes back newest first, so only it is reversed.
                if (useTailFetch)
                {
                    results.Reverse(); // back to ascending message-date order
                }

                LogDebug(Device, "Retrieved {Count} messages for chat {ChatId} (page {PageIndex}, tailFetch={TailFetch})",
                    results.Count, request.ChatId, resolvedPageIndex, useTailFetch);
                return results;
            }
        }
        catch (OperationCanceledException)
        {
            LogDebug(Device, "GetMessages cancelled (client disconnected or request aborted)");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get messages for chat {ChatId}", request.ChatId);
            throw;
        }
    }

    /// <summary>
    /// The display view to read from; the _All variant also includes deleted rows.
    /// </summary>
    internal static string DisplayViewName(bool includeDeleted) =>
        includeDeleted ? "vw_MessageDisplayAll" : "vw_MessageDisplay";

    /// <summary>
    /// Resolves which MessageProjection this database can actually read. When the view
    /// backing the requested projection is missing or unqueryable, the view-free Full
    /// projection is served instead.
    /// </summary>
    private async Task<MessageProjection> ResolveServeableProjectionAsync(
        SqliteConnection connection,
        MessageProjection requested,
        bool includeDeleted)
    {
        // Full, and any value other than Display or Summary, has no backing view and is returned
        // without probing.
        var view = requested switch
        {
            MessageProjection.Display => DisplayViewName(includeDeleted),
            MessageProjection.Summary => "vw_MessageSummary",
            _ => null
        };

        // The probe runs on every call rather than being cached here. A view that is absent or
        // fails the probe downgrades the request to Full.
        if (view is null || await MessageColumnAvailability.IsObjectQueryableAsync(connection, view))
        {
            return requested;
        }

        // The warning is logged on each call that downgrades. From then on the whole request uses
        // the Full SQL and the Full mapper.
        LogWarning(Device,
            "View {View} is missing or unresolvable against this database's schema; serving {Requested} through the view-free Full projection instead.",
            view,
            requested);
        return MessageProjection.Full;
    }

    /// <summary>
    /// Runs the same count query as GetMessagesForChatAsync, built from the same resolved
    /// projection. The total therefore agrees with the pages that method serves for the same
    /// request.
    /// </summary>
    [LogException]
    public async Task<int> GetMessageCountForChatAsync(GetMessagesRequest request, CancellationToken cancellationToken = default)
    {
        if (request.PageSize <= 0)
        {
            throw new ArgumentException("Page size must be positive", nameof(request.PageSize));
        }

        using var connection = GetConnection(true);
        if (connection == null)
        {
            // When there is no connection the count is 0 rather than an exception.
            return 0;
        }

        await connection.OpenAsync(cancellationToken);

        ExecutePragma(connection);

        var searchFilter = request.Filter?.SearchText ?? request.SearchFilter;
        // Resolving the projection here as well keeps this count in agreement with the paged reads
        // when a view is unavailable.
        var effectiveProjection = await ResolveServeableProjectionAsync(connection, request.Projection, request.IncludeDeleted);
        var countQuery = BuildMessagesCountQuery(searchFilter, request.Filter, effectiveProjection, request.IncludeDeleted);
        using var command = new SqliteCommand(countQuery, connection);
        command.Parameters.AddWithValue("@ChatId", request.ChatId);
        if (!string.IsNullOrWhiteSpace(searchFilter))
        {
            command.Parameters.AddWithValue("@SearchFilter", $"%{searchFilter}%");
        }
        AddFilterParameters(command, request.Filter);
        var count = await ExecuteScalarAsync(command, "GetMessageCountForChatAsync", cancellationToken);
        return Convert.ToInt32(count);
    }

    [LogException]
    public async Task<ChatDto?> GetChatByIdAsync(GetChatByIdRequest request, CancellationToken cancel = default)
    {
        // The SQL, binding and mapping live in GetChatByIdQuery and in the base ExecuteQueryAsync.
        // This method only forwards the request.
        var query = new GetChatByIdQuery(request);
        var result = await ExecuteQueryAsync(query, cancel);
        return result;
    }

    [LogException]
    public async Task<int> GetChatCountAsync(GetChatCountRequest request, CancellationToken cancel = default)
    {
        // The second constructor argument is passed as null.
        var query = new GetChatCountQuery(request, null);
        var result = await ExecuteQueryAsync(query, cancel);
        return result;
    }

    /// <summary>
    /// An absent value becomes DBNull, so the SQL "IS NULL" branches fire. A present value uses the
    /// round-trip "O" format, which ends in Z for a Utc value, in an offset for a Local value, and
    /// has no suffix for an Unspecified one. The window and keyset clauses compare this as text, so
    /// bounds order correctly only against stored values written in the same layout.
    /// </summary>
    internal static object FormatChatDateBound(DateTime? value)
    {
        if (!value.HasValue)
        {
            return DBNull.Value;
        }

        return value.Value.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null when there is no connection, when the scalar from EarliestChatDateQuery is not
    /// a string, or when that text does not parse.
    /// </summary>
    [LogException]
    public async Task<DateTime?> GetEarliestChatDateAsync(GetChatCountRequest request, CancellationToken cancel = default)
    {
        using var connection = GetConnection(true);
        if (connection == null)
        {
            return null;
        }

        await connection.OpenAsync(cancel);
        ExecutePragma(connection);

        var query = new EarliestChatDateQuery(request);
        using var command = query.GetCommand(connection);
        var result = await ExecuteScalarAsync(command, "GetEarliestChatDateAsync", cancel);

        // RoundtripKind keeps the kind encoded in the text: a trailing Z gives a Utc value, and no
        // suffix gives Unspecified.
        return result is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var earliest)
            ? earliest
            : null;
    }

    /// <summary>
    /// The plain variant is appended in the Full-projection and search SQL built on Messages m, and
    /// the ForView variant in the Display and Summary SQL built on the views.
    /// </summary>
    private static string BuildFilterWhereClause(MessageFilter? filter) =>
        FilterSpecVisitor.BuildWhereClause(filter);

    private static string BuildFilterWhereClauseForView(MessageFilter? filter) =>
        FilterSpecVisitor.BuildWhereClauseForView(filter);

    /// <summary>
    /// This must be called on every command whose SQL includes either filter clause. Each such
    /// command in this class calls it right after binding its own parameters.
    /// </summary>
    private static void AddFilterParameters(SqliteCommand command, MessageFilter? filter) =>
        FilterSpecVisitor.BindParameters(command, filter);

    /// <summary>
    /// Maps a MessageData row according to the projection it was read with.
    /// </summary>
    private static MessageData MapMessageData(SqliteDataReader reader, MessageProjection projection = MessageProjection.Full)
    {
        // Display and Summary have their own mappers. Every other value, including Full, uses the
        // Full mapper, in line with ResolveServeableProjectionAsync passing non-view projections
        // through unchanged.
        return projection switch
        {
            MessageProjection.Display => MapMessageDataDisplay(reader),
            MessageProjection.Summary => MapMessageDataSummary(reader),
            _ => MapMessageDataFull(reader)
        };
    }

    /// <summary>
    /// Reads every column of the Full SELECT by name. These include the aliases SenderName and
    /// SenderPhotoData from Contacts, SenderIdentifier from the primary-identifier subquery, and
    /// the three Integrity* values from MessageIntegrity. A column renamed in
    /// BuildMessagesForConversationQuery must be renamed here too.
    /// </summary>
    private static MessageData MapMessageDataFull(SqliteDataReader reader)
    {
        return new MessageData
        {
            MessageId = reader.GetRequired<string>("MessageId"),
            ChatId = reader.GetRequired<string>("ChatId"),
            SenderContactId = reader.Get<string?>("SenderContactId"),
            Content = reader.Get<string?>("Content"),
            MessageDate = reader.Get<DateTime>("MessageDate"),
            IsSent = reader.Get<bool>("IsSent"),
            IsIMessage = reader.Get<bool>("IsIMessage"),
            IsRead = reader.Get<bool>("IsRead"),
            IsDeleted = reader.Get<bool>("IsDeleted"),
            DeletedAt = reader.Get<DateTime?>("DeletedAt"),
            CreatedAt = reader.Get<DateTime>("CreatedAt"),
            UpdatedAt = reader.Get<DateTime>("UpdatedAt"),
            SenderName = reader.Get<string?>("SenderName"),
            SenderPhotoData = reader.Get<byte[]?>("SenderPhotoData"),
            SenderIdentifier = reader.Get<string?>("SenderIdentifier"),
            AttributedBody = reader.Get<byte[]?>("AttributedBody"),
            DecodedText = reader.Get<string?>("DecodedText"),
            AssociatedMessageGuid = reader.Get<string?>("AssociatedMessageGuid"),
            AssociatedMessageType = reader.Get<int?>("AssociatedMessageType"),
            ReplyToGuid = reader.Get<string?>("ReplyToGuid"),
            AttachmentCount = reader.Get<int>("AttachmentCount"),
            MessageType = reader.Get<int>("MessageType"),
            IosGuid = reader.Get<string?>("IosGuid"),
            ThreadOriginatorGuid = reader.Get<string?>("ThreadOriginatorGuid"),
            ThreadOriginatorPart = reader.Get<string?>("ThreadOriginatorPart"),
            IsAudioMessage = reader.Get<bool>("IsAudioMessage"),
            AttachmentPreview = reader.Get<string?>("AttachmentPreview"),
            ServiceType = reader.Get<string?>("ServiceType"),
            ExpressiveSendStyleId = reader.Get<string?>("ExpressiveSendStyleId"),
            IsEdited = reader.Get<bool>("IsEdited"),
            IsUnsent = reader.Get<bool>("IsUnsent"),
            DateEdited = reader.Get<string?>("DateEdited"),
            IsSentBySiri = reader.Get<bool>("IsSentBySiri"),
            GroupEventType = reader.Get<int?>("GroupEventType"),
            GroupEventData = reader.Get<string?>("GroupEventData"),
            ReactionSummary = reader.Get<string?>("ReactionSummary"),
            ReactionSenderSummary = reader.Get<string?>("ReactionSenderSummary"),
            ReplyToContent = reader.Get<string?>("ReplyToContent"),
            ReplyToSenderName = reader.Get<string?>("ReplyToSenderName"),
            ReplyToMessageDate = reader.Get<string?>("ReplyToMessageDate"),
            EditHistory = reader.Get<string?>("EditHistory"),
            BalloonBundleId = reader.Get<string?>("BalloonBundleId"),
            PayloadData = reader.Get<byte[]?>("PayloadData"),
            LinkPreviewTitle = reader.Get<string?>("LinkPreviewTitle"),
            LinkPreviewDescription = reader.Get<string?>("LinkPreviewDescription"),
            LinkPreviewSiteName = reader.Get<string?>("LinkPreviewSiteName"),
            LinkPreviewImageUrl = reader.Get<string?>("LinkPreviewImageUrl"),
            IsScheduled = reader.Get<bool>("IsScheduled"),
            ScheduledSendTime = reader.Get<DateTime?>("ScheduledSendTime"),
            IntegrityResolution = reader.Get<string?>("IntegrityResolution"),
            IntegrityLayoutFingerprint = reader.Get<string?>("IntegrityLayoutFingerprint"),
            IntegrityDiagnosticNote = reader.Get<string?>("IntegrityDiagnosticNote"),
            PollData = reader.Get<string?>("PollData"),
        };
    }

    /// <summary>
    /// Each field read here has a matching column in the Display SELECT of
    /// BuildMessagesForConversationQuery. ReactionSenderSummary is either the probed projection or
    /// the NULL selected in its place. ThreadOriginatorPart and ThreadOriginatorGuid are not read,
    /// so both stay empty for Display rows.
    /// </summary>
    private static MessageData MapMessageDataDisplay(SqliteDataReader reader)
    {
        // Display mirrors vw_MessageDisplay; fields the view doesn't expose stay
        // at their defaults.
        return new MessageData
        {
            MessageId = reader.GetRequired<string>("MessageId"),
            ChatId = reader.GetRequired<string>("ChatId"),
            Content = reader.Get<string?>("Content"),
            MessageDate = reader.Get<DateTime>("MessageDate"),
            IsSent = reader.Get<bool>("IsSent"),
            MessageType = reader.Get<int>("MessageType"),
            ServiceType = reader.Get<string?>("ServiceType"),
            AttachmentCount = reader.Get<int>("AttachmentCount"),
            ReactionSummary = reader.Get<string?>("ReactionSummary"),
            ReactionSenderSummary = reader.Get<string?>("ReactionSenderSummary"),
            IsEdited = reader.Get<bool>("IsEdited"),
            ReplyToContent = reader.Get<string?>("ReplyToContent"),
            ReplyToSenderName = reader.Get<string?>("ReplyToSenderName"),
            ReplyToMessageDate = reader.Get<string?>("ReplyToMessageDate"),
            IsAudioMessage = reader.Get<bool>("IsAudioMessage"),
            AttachmentPreview = reader.Get<string?>("AttachmentPreview"),
            ExpressiveSendStyleId = reader.Get<string?>("ExpressiveSendStyleId"),
            IsIMessage = reader.Get<bool>("IsIMessage"),
            SenderName = reader.Get<string?>("SenderName"),
            SenderPhotoData = reader.Get<byte[]?>("SenderPhotoData"),
            IsRead = reader.Get<bool>("IsRead"),
            IsDeleted = reader.Get<bool>("IsDeleted"),
            IsUnsent = reader.Get<bool>("IsUnsent"),
            SenderContactId = reader.Get<string?>("SenderContactId"),
            DeletedAt = reader.Get<DateTime?>("DeletedAt"),
            CreatedAt = default,
            UpdatedAt = default,
            SenderIdentifier = null,
            AttributedBody = reader.Get<byte[]?>("AttributedBody"),
            DecodedText = reader.Get<string?>("DecodedText"),
            AssociatedMessageGuid = reader.Get<string?>("AssociatedMessageGuid"),
            AssociatedMessageType = reader.Get<int?>("AssociatedMessageType"),
            ReplyToGuid = reader.Get<string?>("ReplyToGuid"),
            IosGuid = reader.Get<string?>("IosGuid"),
            ThreadOriginatorGuid = null,
            DateEdited = null,
            IsSentBySiri = false,
            GroupEventType = null,
            GroupEventData = null,
            EditHistory = null,
            BalloonBundleId = reader.Get<string?>("BalloonBundleId"),
            PayloadData = reader.Get<byte[]?>("PayloadData"),
            LinkPreviewTitle = reader.Get<string?>("LinkPreviewTitle"),
            LinkPreviewDescription = reader.Get<string?>("LinkPreviewDescription"),
            LinkPreviewSiteName = reader.Get<string?>("LinkPreviewSiteName"),
            LinkPreviewImageUrl = reader.Get<string?>("LinkPreviewImageUrl"),
            IsScheduled = reader.Get<bool>("IsScheduled"),
            ScheduledSendTime = reader.Get<DateTime?>("ScheduledSendTime"),
            IntegrityResolution = reader.Get<string?>("IntegrityResolution"),
            IntegrityLayoutFingerprint = reader.Get<string?>("IntegrityLayoutFingerprint"),
            IntegrityDiagnosticNote = reader.Get<string?>("IntegrityDiagnosticNote"),
            PollData = reader.Get<string?>("PollData"),
        };
    }

    /// <summary>
    /// Reads only the seven columns the Summary SELECT returns. Fields not named at all, such as
    /// PollData, ThreadOriginatorPart, ReplyToMessageDate and the Integrity* values, keep the
    /// type's own defaults.
    /// </summary>
    private static MessageData MapMessageDataSummary(SqliteDataReader reader)
    {
        return new MessageData
        {
            MessageId = reader.GetRequired<string>("MessageId"),
            ChatId = reader.GetRequired<string>("ChatId"),
            Content = reader.Get<string?>("Content"),
            MessageDate = reader.Get<DateTime>("MessageDate"),
            IsSent = reader.Get<bool>("IsSent"),
            MessageType = reader.Get<int>("MessageType"),
            SenderName = reader.Get<string?>("SenderName"),
            SenderContactId = null,
            SenderPhotoData = null,
            IsIMessage = false,
            IsRead = false,
            IsDeleted = false,
            DeletedAt = null,
            CreatedAt = default,
            UpdatedAt = default,
            SenderIdentifier = null,
            AttributedBody = null,
            DecodedText = null,
            AssociatedMessageGuid = null,
            AssociatedMessageType = null,
            ReplyToGuid = null,
            AttachmentCount = 0,
            IosGuid = null,
            ThreadOriginatorGuid = null,
            IsAudioMessage = false,
            AttachmentPreview = null,
            ServiceType = null,
            ExpressiveSendStyleId = null,
            IsEdited = false,
            IsUnsent = false,
            DateEdited = null,
            IsSentBySiri = false,
            GroupEventType = null,
            GroupEventData = null,
            ReactionSummary = null,
            ReactionSenderSummary = null,
            ReplyToContent = null,
            ReplyToSenderName = null,
            EditHistory = null,
            BalloonBundleId = null,
            PayloadData = null,
            LinkPreviewTitle = null,
            LinkPreviewDescription = null,
            LinkPreviewSiteName = null,
            LinkPreviewImageUrl = null,
            IsScheduled = false,
            ScheduledSendTime = null
        };
    }

    /// <summary>
    /// Maps rows from BuildSearchMessagesQuery. ChatName is null when the LEFT JOIN to the chat
    /// view finds no chat. Snippet holds the FTS5 snippet text with the &lt;b&gt; markers. Rank
    /// carries the FTS5 rank value, although the rows are sorted by date.
    /// </summary>
    private static SearchResult MapSearchResult(SqliteDataReader reader) => new()
    {
        MessageId = reader.GetRequired<string>("MessageId"),
        ChatId = reader.GetRequired<string>("ChatId"),
        ChatName = reader.Get<string?>("ChatName"),
        SenderName = reader.Get<string?>("SenderName"),
        Content = reader.Get<string?>("Content"),
        MessageDate = reader.Get<DateTime>("MessageDate"),
        IsSent = reader.Get<bool>("IsSent"),
        IsIMessage = reader.Get<bool>("IsIMessage"),
        IsRead = reader.Get<bool>("IsRead"),
        IsDeleted = reader.Get<bool>("IsDeleted"),
        DeletedAt = reader.Get<DateTime?>("DeletedAt"),
        CreatedAt = reader.Get<DateTime>("CreatedAt"),
        UpdatedAt = reader.Get<DateTime>("UpdatedAt"),
        Snippet = reader.Get<string?>("Snippet"),
        Rank = reader.Get<double>("Rank")
    };

    /// <summary>
    /// Identifier is the primary identifier picked by the subquery in SearchContactsAsync, which is
    /// not necessarily the identifier that matched the search.
    /// </summary>
    private static ContactData MapContactData(SqliteDataReader reader) => new()
    {
        ContactId = reader.GetRequired<string>("ContactId"),
        DisplayName = reader.Get<string?>("DisplayName"),
        IsDeleted = reader.Get<bool>("IsDeleted"),
        CreatedAt = reader.Get<DateTime>("CreatedAt"),
        UpdatedAt = reader.Get<DateTime>("UpdatedAt"),
        Identifier = reader.Get<string?>("Identifier"),
        PhotoData = reader.Get<byte[]?>("PhotoData")
    };

    /// <summary>
    /// A null LivePhotoVariation is read as 0, and any stored integer is cast to the enum as it
    /// stands.
    /// </summary>
    private static Attachment MapAttachment(SqliteDataReader reader) => new()
    {
        AttachmentId = reader.GetRequired<string>("AttachmentId"),
        MessageId = reader.GetRequired<string>("MessageId"),
        FilePath = reader.GetRequired<string>("FilePath"),
        FileName = reader.Get<string?>("FileName"),
        MimeType = reader.Get<string?>("MimeType"),
        FileSize = reader.Get<long>("FileSize"),
        IsDeleted = reader.Get<bool>("IsDeleted"),
        DeletedAt = reader.Get<DateTime?>("DeletedAt"),
        CreatedAt = reader.Get<DateTime>("CreatedAt"),
        UpdatedAt = reader.Get<DateTime>("UpdatedAt"),
        Width = reader.Get<int?>("Width"),
        Height = reader.Get<int?>("Height"),
        RotatedWidth = reader.Get<int?>("RotatedWidth"),
        RotatedHeight = reader.Get<int?>("RotatedHeight"),
        Rotation = reader.Get<int?>("Rotation"),
        Uti = reader.Get<string?>("Uti"),
        IsLivePhoto = reader.Get<bool>("IsLivePhoto"),
        IsLivePhotoAuto = reader.Get<bool>("IsLivePhotoAuto"),
        HasVitality = reader.Get<bool>("HasVitality"),
        LivePhotoVariation = (LivePhotoVariation)(reader.Get<int?>("LivePhotoVariation") ?? 0)
    };

    /// <summary>
    /// Window clause for the conversation list. When fully-deleted chats are included,
    /// the window is applied to the chat's date over any message instead of its last
    /// visible one.
    /// </summary>
    internal static string ChatWindowClauseFor(bool excludeFullyDeletedChats) =>
        excludeFullyDeletedChats
            ? ChatWindowClause
            : " AND v.AnyMessageDate IS NOT NULL AND v.AnyMessageDate >= @WindowStart";

    /// <summary>
    /// This is the complement of ChatWindowClauseFor. Its date column switches with
    /// excludeFullyDeletedChats in the same way, so the two clauses remain complementary in both
    /// modes.
    /// </summary>
    internal static string ChatDormantClauseFor(bool excludeFullyDeletedChats) =>
        excludeFullyDeletedChats
            ? ChatDormantClause
            : " AND (v.AnyMessageDate IS NULL OR v.AnyMessageDate < @WindowStart)";

    /// <summary>
    /// The most-recent builder sorts on this column, windows on it through ChatWindowClauseFor, and
    /// reports it as LastMessageDate. A chat kept only because fully-deleted chats are included is
    /// therefore ordered by its date over any message.
    /// </summary>
    internal static string ChatSortDateFor(bool excludeFullyDeletedChats) =>
        excludeFullyDeletedChats ? "v.LastMessageDate" : "v.AnyMessageDate";

    /// <summary>
    /// Builds the most-recent-first chat query in one of three shapes. It uses OFFSET paging when
    /// offset has a value, otherwise keyset paging after the boundary chat when cursor is non-null,
    /// and with neither it returns the first page. All shapes share the WHERE fragments and the
    /// ORDER BY sortDate DESC NULLS LAST, ChatId DESC, so pages line up.
    /// </summary>
    private static string BuildChatQueryMostRecent(
        string? searchFilter,
        object? cursor,
        int? offset,
        bool excludeFullyDeletedChats = true,
        bool excludeUnknown = true,
        SearchScope searchScope = SearchScope.Content,
        bool applyWindow = false)
    {
        // Every appended fragment starts with " AND" and the SQL begins WHERE 1=1, so any
        // combination of fragments, including none, is valid SQL.
        var whereClauses = "";
        const string fromClause = "vw_ChatWithDisplayName v";
        const string integrityJoin = ChatIntegrityJoinSql;
        var sortDate = ChatSortDateFor(excludeFullyDeletedChats);

        // Search filter: display name, participant identifier, or (Content scope) message text
        if (!string.IsNullOrWhiteSpace(searchFilter))
        {
            var contentCondition = searchScope == SearchScope.Content
                ? $" OR {ChatContentMatchExistsClause}"
                : "";

            // A chat matches on its display name, on any non-deleted participant identifier, or,
            // in Content scope, on an FTS hit among its non-deleted messages. The first two share
            // the one @SearchFilter value.
            whereClauses += $" AND (v.DisplayName LIKE @SearchFilter OR {ChatIdentifierMatchExistsClause}{contentCondition})";
        }

        if (excludeFullyDeletedChats)
        {
            // Keeps only chats with a positive MessageCount in the view. When this flag is off,
            // such chats stay in the list and sortDate switches to AnyMessageDate.
            whereClauses += " AND v.MessageCount > 0";
        }

        if (excludeUnknown)
        {
            whereClauses += " AND v.HasContact = 1";
        }

        if (applyWindow)
        {
            whereClauses += ChatWindowClauseFor(excludeFullyDeletedChats);
        }

        // Pager mode
        if (offset != null)
        {
            // In OFFSET mode, sortDate is aliased back to LastMessageDate so the mapper reads the
            // same column name whichever date drives the sort. ChatId DESC breaks ties, so rows
            // that share a date keep a fixed order from page to page.
            return $"""
                SELECT v.ChatId, v.DisplayName, v.IsGroup, v.CreatedAt, v.UpdatedAt,
                       v.LastMessageContent as LastMessage,
                       {sortDate} as LastMessageDate,
                       v.LastMessageIsIMessage as IsIMessage,
                       v.HasContact, v.MessageCount, v.PhotoContactId IS NOT NULL AS HasPhoto{ChatIntegrityColumnsSql}
                FROM {fromClause}{integrityJoin}
                WHERE 1=1{whereClauses}
                ORDER BY {sortDate} DESC NULLS LAST, v.ChatId DESC
                LIMIT @PageSize OFFSET @Offset
                """;
        }

        // Keyset mode: chats after the boundary chat (NULL dates sort last)
        if (cursor != null)
        {
            // The keyset predicate follows the order sortDate DESC NULLS LAST, ChatId DESC. With a
            // dated boundary, a chat comes next if its date is earlier, equal with a smaller
            // ChatId, or null. With a null boundary date, only null-dated chats with a smaller
            // ChatId follow. For a boundary at date D with ChatId "c5", a chat at D with "c3"
            // comes next, while one at D with "c7" was already served.
            whereClauses += $"""
                 AND (
                    (@BeforeDate IS NOT NULL AND (
                            {sortDate} < @BeforeDate
                         OR ({sortDate} = @BeforeDate AND v.ChatId < @AfterChatId)
                         OR {sortDate} IS NULL))
                 OR (@BeforeDate IS NULL AND {sortDate} IS NULL AND v.ChatId < @AfterChatId)
                )
                """;
        }

        // Both the first page and a keyset page are limited to @PageSize, which GetChats sets to
        // PageSize + 1.
        return $"""
            SELECT v.ChatId, v.DisplayName, v.IsGroup, v.CreatedAt, v.UpdatedAt,
                   v.LastMessageContent as LastMessage,
                   {sortDate} as LastMessageDate,
                   v.LastMessageIsIMessage as IsIMessage,
                   v.HasContact, v.MessageCount, v.PhotoContactId IS NOT NULL AS HasPhoto{ChatIntegrityColumnsSql}
            FROM {fromClause}{integrityJoin}
            WHERE 1=1{whereClauses}
            ORDER BY {sortDate} DESC NULLS LAST, v.ChatId DESC
            LIMIT @PageSize
            """;
    }

    /// <summary>
    /// The alphabetical counterpart uses the same filters and integrity join. It sorts by
    /// DisplayName under NOCASE, uses ChatId as the tie-break, and reports v.LastMessageDate as the
    /// chat's date.
    /// </summary>
    private static string BuildChatQueryAlphabetical(
        string? searchFilter,
        object? cursor,
        int? offset,
        bool excludeFullyDeletedChats = true,
        bool excludeUnknown = true,
        SearchScope searchScope = SearchScope.Content,
        bool applyWindow = false)
    {
        var whereClauses = "";
        const string fromClause = "vw_ChatWithDisplayName v";
        const string integrityJoin = ChatIntegrityJoinSql;

        // Search filter: display name, participant identifier, or (Content scope) message text
        if (!string.IsNullOrWhiteSpace(searchFilter))
        {
            var contentCondition = searchScope == SearchScope.Content
                ? $" OR {ChatContentMatchExistsClause}"
                : "";

            whereClauses += $" AND (v.DisplayName LIKE @SearchFilter OR {ChatIdentifierMatchExistsClause}{contentCondition})";
        }

        if (excludeFullyDeletedChats)
        {
            whereClauses += " AND v.MessageCount > 0";
        }

        if (excludeUnknown)
        {
            whereClauses += " AND v.HasContact = 1";
        }

        if (applyWindow)
        {
            whereClauses += ChatWindowClauseFor(excludeFullyDeletedChats);
        }

        // Pager mode
        if (offset != null)
        {
            // NOCASE folds only ASCII letters, so "alice" and "Alice" sort together but accented
            // capitals do not fold. ChatId keeps the order of ties fixed across pages.
            return $"""
                SELECT v.ChatId, v.DisplayName, v.IsGroup, v.CreatedAt, v.UpdatedAt,
                       v.LastMessageContent as LastMessage,
                       v.LastMessageDate as LastMessageDate,
                       v.LastMessageIsIMessage as IsIMessage,
                       v.HasContact, v.MessageCount, v.PhotoContactId IS NOT NULL AS HasPhoto{ChatIntegrityColumnsSql}
                FROM {fromClause}{integrityJoin}
                WHERE 1=1{whereClauses}
                ORDER BY v.DisplayName COLLATE NOCASE, v.ChatId
                LIMIT @PageSize OFFSET @Offset
                """;
        }

        // Keyset mode: chats after the boundary name/chat id
        if (cursor != null)
        {
            // With AfterName "bob" and AfterChatId "c5", a chat named "Bob" with ChatId "c7" comes
            // next, one named "Bob" with "c3" was already shown, and any name after "bob" in
            // case-insensitive order follows. Using NOCASE on both sides keeps this predicate in
            // step with the ORDER BY.
            whereClauses += " AND (v.DisplayName COLLATE NOCASE > @AfterName OR (v.DisplayName COLLATE NOCASE = @AfterName AND v.ChatId > @AfterChatId))";
        }

        return $"""
            SELECT v.ChatId, v.DisplayName, v.IsGroup, v.CreatedAt, v.UpdatedAt,
                   v.LastMessageContent as LastMessage,
                   v.LastMessageDate as LastMessageDate,
                   v.LastMessageIsIMessage as IsIMessage,
                   v.HasContact, v.MessageCount, v.PhotoContactId IS NOT NULL AS HasPhoto{ChatIntegrityColumnsSql}
            FROM {fromClause}{integrityJoin}
            WHERE 1=1{whereClauses}
            ORDER BY v.DisplayName COLLATE NOCASE, v.ChatId
            LIMIT @PageSize
            """;
    }

    /// <summary>
    /// Gives the same mapping as DisplayViewName. The SQL builders use this one, while
    /// ResolveServeableProjectionAsync and the reaction probe use DisplayViewName, so both must
    /// name the same views.
    /// </summary>
    private static string DisplayViewFor(bool includeDeleted) =>
        includeDeleted ? "vw_MessageDisplayAll" : "vw_MessageDisplay";

    /// <summary>
    /// vw_MessageDisplayAll also contains unsent rows, so they are filtered explicitly
    /// when deleted messages are included on the Display projection.
    /// </summary>
    private static string ViewDeletionWhere(MessageProjection projection, bool includeDeleted) =>
        includeDeleted && projection == MessageProjection.Display
            ? " AND IsUnsent = 0"
            : string.Empty;

    /// <summary>
    /// Soft-deleted rows are excluded unless deleted messages are requested. Each Full query
    /// excludes unsent rows separately, whatever includeDeleted says.
    /// </summary>
    private static string FullDeletionWhere(bool includeDeleted) =>
        includeDeleted
            ? string.Empty
            : " AND m.IsDeleted = 0";

    /// <summary>
    /// Counts the same rows the page query returns. It builds an unaliased view query for Display
    /// and Summary, and a Messages query for every other projection. Its WHERE text must stay
    /// identical to BuildMessagePositionQuery and BuildMessagesForConversationQuery, or page counts
    /// and scroll positions will refer to different rows.
    /// </summary>
    private static string BuildMessagesCountQuery(string? searchFilter, MessageFilter? filter, MessageProjection projection, bool includeDeleted = false)
    {
        if (projection == MessageProjection.Display || projection == MessageProjection.Summary)
        {
            // Display reads the deleted-inclusive view when includeDeleted is true. Summary always
            // reads vw_MessageSummary.
            var view = projection == MessageProjection.Display ? DisplayViewFor(includeDeleted) : "vw_MessageSummary";
            var viewWhere = $"WHERE ChatId = @ChatId{ViewDeletionWhere(projection, includeDeleted)}";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                viewWhere += " AND Content LIKE @SearchFilter";
            }
            viewWhere += BuildFilterWhereClauseForView(filter);
            return $"SELECT COUNT(*) FROM {view} {viewWhere}";
        }
        else
        {
            // Contacts is joined as ct, as in the page query, so the filter text appended below
            // sees the same FROM shape in both queries.
            var where = $"WHERE m.ChatId = @ChatId{FullDeletionWhere(includeDeleted)} AND m.IsUnsent = 0";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                where += " AND m.Content LIKE @SearchFilter";
            }
            where += BuildFilterWhereClause(filter);
            return $"SELECT COUNT(*) FROM Messages m LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId {where}";
        }
    }

    private static string BuildMessagePositionQuery(string? searchFilter, MessageFilter? filter, MessageProjection projection, bool includeDeleted = false)
    {
        string sql;

        if (projection == MessageProjection.Display || projection == MessageProjection.Summary)
        {
            var view = projection == MessageProjection.Display ? DisplayViewFor(includeDeleted) : "vw_MessageSummary";
            var viewWhere = $"WHERE ChatId = @ChatId{ViewDeletionWhere(projection, includeDeleted)}";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                viewWhere += " AND Content LIKE @SearchFilter";
            }
            viewWhere += BuildFilterWhereClauseForView(filter);

            // ROW_NUMBER is computed over the whole filtered chat before the outer WHERE picks out
            // the target. The number is therefore the target's place among all matching rows.
            sql = $@"
                SELECT Position FROM (
                    SELECT MessageId,
                           ROW_NUMBER() OVER (ORDER BY MessageDate ASC, MessageId ASC) AS Position
                    FROM {view}
                    {viewWhere}
                )
                WHERE MessageId = @TargetMessageId
                LIMIT 1";
        }
        else
        {
            var where = $"WHERE m.ChatId = @ChatId{FullDeletionWhere(includeDeleted)} AND m.IsUnsent = 0";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                where += " AND m.Content LIKE @SearchFilter";
            }
            where += BuildFilterWhereClause(filter);

            // Applies the same numbering on the Messages table, with the Full deletion and unsent
            // conditions.
            sql = $@"
            SELECT Position FROM (
                SELECT m.MessageId,
                       ROW_NUMBER() OVER (ORDER BY m.MessageDate ASC, m.MessageId ASC) AS Position
                FROM Messages m
                LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
                {where}
            )
            WHERE MessageId = @TargetMessageId
            LIMIT 1";
        }

        return sql;
    }

    /// <summary>
    /// Builds the page query for one projection. Display reads the chosen display view with
    /// MessageIntegrity joined, Summary reads seven columns from vw_MessageSummary, and Full reads
    /// Messages with Contacts and MessageIntegrity joined. All three order by MessageDate and then
    /// MessageId: ascending with OFFSET for ordinary pages, or descending with only LIMIT for the
    /// tail read.
    /// </summary>
    private static string BuildMessagesForConversationQuery(
        string? searchFilter,
        MessageFilter? filter,
        MessageProjection projection,
        bool descendingTail = false,
        string? reactionSenderSummaryProjection = null,
        bool includeDeleted = false)
    {
        // descendingTail fetches the chat's last page in descending order with a
        // bare LIMIT instead of ascending with OFFSET; the caller reverses rows to
        // restore ascending order.
        string OrderAndLimit(string alias) => descendingTail
            ? $"ORDER BY {alias}MessageDate DESC, {alias}MessageId DESC LIMIT @PageSize"
            : $"ORDER BY {alias}MessageDate ASC, {alias}MessageId ASC LIMIT @PageSize OFFSET @Offset";

        // Without a probed reaction sender summary column, project a NULL in its place.
        var reactionSenderSummaryProjectionSql = reactionSenderSummaryProjection ?? "NULL AS ReactionSenderSummary";

        string sqlQuery;

        if (projection == MessageProjection.Display)
        {
            var where = "WHERE v.ChatId = @ChatId";
            // Unsent rows are excluded here only when deleted messages are included, matching
            // ViewDeletionWhere in the count and position queries.
            if (includeDeleted)
            {
                where += " AND v.IsUnsent = 0";
            }
            // Applies the same LIKE test on Content as the count and position queries, with the
            // same @SearchFilter value.
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                where += " AND v.Content LIKE @SearchFilter";
            }
            where += BuildFilterWhereClauseForView(filter);

            // The column list must match MapMessageDataDisplay. The sender-summary projection is
            // spliced in as text and must use the v alias, which is why GetMessagesForChatAsync
            // probes with "v" for Display. The LEFT JOIN keeps messages that have no
            // MessageIntegrity row, leaving the three Integrity* columns null.
            sqlQuery = $"""
            SELECT v.MessageId, v.ChatId, v.Content, v.MessageDate, v.IsSent,
                   v.MessageType, v.ServiceType, v.AttachmentCount, v.ReactionSummary,
                   {reactionSenderSummaryProjectionSql},
                   v.IsEdited, v.ReplyToContent, v.ReplyToSenderName, v.ReplyToMessageDate, v.IsAudioMessage,
                   v.AttachmentPreview, v.ExpressiveSendStyleId, v.IsIMessage,
                   v.AssociatedMessageGuid, v.AssociatedMessageType, v.ReplyToGuid, v.AttributedBody,
                   v.DecodedText,
                   v.IsRead, v.IsDeleted, v.DeletedAt, v.IsUnsent,
                   v.SenderName, v.SenderPhotoData, v.SenderContactId,
                   v.LinkPreviewTitle, v.LinkPreviewDescription, v.LinkPreviewSiteName, v.LinkPreviewImageUrl,
                   v.IsScheduled, v.ScheduledSendTime,
                   v.BalloonBundleId,
                   v.PayloadData,
                   v.PollData,
                   v.IosGuid,
                   mi.Resolution AS IntegrityResolution,
                   mi.LayoutFingerprint AS IntegrityLayoutFingerprint,
                   mi.DiagnosticNotes AS IntegrityDiagnosticNote
            FROM {DisplayViewFor(includeDeleted)} v
            LEFT JOIN MessageIntegrity mi ON v.MessageId = mi.MessageId
            {where}
            {OrderAndLimit("v.")}
            """;
        }
        else if (projection == MessageProjection.Summary)
        {
            // Summary ignores includeDeleted, as ViewDeletionWhere does for Summary in the count
            // and position queries.
            var where = "WHERE ChatId = @ChatId";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                where += " AND Content LIKE @SearchFilter";
            }
            where += BuildFilterWhereClauseForView(filter);

            // Selects exactly the seven columns MapMessageDataSummary reads.
            sqlQuery = $"""
            SELECT MessageId, ChatId, Content, MessageDate, IsSent, MessageType, SenderName
            FROM vw_MessageSummary
            {where}
            {OrderAndLimit(string.Empty)}
            """;
        }
        else
        {
            // Full projection: read from the Messages table itself.
            var where = $"WHERE m.ChatId = @ChatId{FullDeletionWhere(includeDeleted)} AND m.IsUnsent = 0";
            if (!string.IsNullOrWhiteSpace(searchFilter))
            {
                where += " AND m.Content LIKE @SearchFilter";
            }
            where += BuildFilterWhereClause(filter);

            // SenderIdentifier is the first primary identifier the subquery finds, or null if the
            // sender has none. The LEFT JOINs keep messages that have no known sender or no
            // integrity row.
            sqlQuery = $"""
            SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content, m.MessageDate,
                   m.IsSent, m.IsIMessage, m.IsRead, m.IsDeleted, m.DeletedAt,
                   m.CreatedAt, m.UpdatedAt,
                   ct.DisplayName as SenderName,
                   ct.PhotoData as SenderPhotoData,
                   (SELECT ci.Identifier FROM ContactIdentifiers ci WHERE ci.ContactId = m.SenderContactId AND ci.IsPrimary = 1 LIMIT 1) as SenderIdentifier,
                   m.AttributedBody, m.DecodedText, m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid,
                   m.AttachmentCount, m.MessageType, m.IosGuid, m.ThreadOriginatorGuid, m.ThreadOriginatorPart,
                   m.IsAudioMessage, m.AttachmentPreview, m.ServiceType, m.ExpressiveSendStyleId,
                   m.IsEdited, m.IsUnsent, m.DateEdited, m.IsSentBySiri, m.GroupEventType,
                   m.GroupEventData, m.ReactionSummary, {reactionSenderSummaryProjectionSql}, m.ReplyToContent, m.ReplyToSenderName, m.ReplyToMessageDate,
                   m.EditHistory, m.BalloonBundleId, m.PayloadData,
                   m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl,
                   m.IsScheduled, m.ScheduledSendTime,
                   m.PollData,
                   mi.Resolution AS IntegrityResolution,
                   mi.LayoutFingerprint AS IntegrityLayoutFingerprint,
                   mi.DiagnosticNotes AS IntegrityDiagnosticNote
            FROM Messages m
            LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
            LEFT JOIN MessageIntegrity mi ON m.MessageId = mi.MessageId
            {where}
            {OrderAndLimit("m.")}
            """;
        }

        return sqlQuery;
    }

    /// <summary>
    /// Sanitize a raw search query for use as an FTS5 MATCH query. Characters other than
    /// letters, digits, whitespace, hyphens and apostrophes are replaced by spaces, leading and
    /// trailing hyphens/apostrophes are trimmed from each token, and each token is wrapped in
    /// double quotes with a trailing <c>*</c> so it matches words that start with it. A query
    /// with no surviving tokens becomes a query that matches nothing.
    /// </summary>
    internal static string BuildFtsQueryPublic(string rawQuery) => BuildFtsQuery(rawQuery);

    /// <summary>
    /// Turns free text into FTS5 prefix phrases. "re-use, it's!" loses its comma and "!", splits
    /// into "re-use" and "it's", and becomes "re-use"* "it's"*. FTS5 requires every space-separated
    /// phrase to match, and the last word of each phrase is matched as a prefix.
    /// </summary>
    private static string BuildFtsQuery(string rawQuery)
    {
        var trimmed = rawQuery.Trim();
        // In .NET, \w covers Unicode letters, digits and the underscore, so non-Latin text and
        // underscores survive. Punctuation, double quotes and FTS operator characters such as ( )
        // : ^ * become spaces.
        var sanitized = Regex.Replace(trimmed, @"[^\w\s'\-]", " ");
        // A null separator array splits on any whitespace. Trimming hyphens and apostrophes from
        // the ends of tokens turns "-foo'" into "foo" and drops tokens made only of those
        // characters, such as "--".
        var rawTokens = sanitized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim('-', '\''))
                            .Where(t => t.Length > 0)
                            .ToList();

        // A query made only of punctuation, such as "?!", leaves no token and yields
        // NeverMatchesFtsQuery.
        if (rawTokens.Count == 0)
        {
            return NeverMatchesFtsQuery;
        }

        return string.Join(" ", rawTokens.Select(t => "\"" + t.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"*"));
    }

    private static string BuildSearchMessagesQuery(bool hasConversationFilter, MessageFilter? filter)
    {
        var where = "WHERE fts.Messages_fts MATCH @Query AND m.IsDeleted = 0 AND m.IsUnsent = 0";
        if (hasConversationFilter)
        {
            where += " AND m.ChatId = @ChatId";
        }
        where += BuildFilterWhereClause(filter);
        where += " AND (@AfterDate IS NULL OR m.MessageDate < @AfterDate OR (m.MessageDate = @AfterDate AND m.MessageId < @AfterId))";

        // snippet() reads column 1 of Messages_fts, wraps hits in the <b> markers and keeps up to
        // DefaultFtsSnippetLength tokens, using "..." where text is cut. The chat view is LEFT
        // JOINed only to supply ChatName, so a message whose chat is absent from the view is still
        // returned.
        return $"""
            SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content,
                   m.MessageDate, m.IsSent, m.IsIMessage, m.IsRead,
                   m.IsDeleted, m.DeletedAt, m.CreatedAt, m.UpdatedAt,
                   v.DisplayName AS ChatName,
                   ct.DisplayName AS SenderName,
                   snippet(Messages_fts, 1, '{SnippetStartTag}', '{SnippetEndTag}', '{SnippetEllipsis}', {DefaultFtsSnippetLength}) as Snippet,
                   rank as Rank
            FROM Messages_fts fts
            JOIN Messages m ON fts.MessageId = m.MessageId
            LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
            LEFT JOIN vw_ChatWithDisplayName v ON v.ChatId = m.ChatId
            {where}
            ORDER BY m.MessageDate DESC, m.MessageId DESC
            LIMIT @PageSize
            """;
    }

    /// <summary>
    /// Null or empty input returns an empty ordinal dictionary without touching the database.
    /// Otherwise ReactionPillCache builds the pills on a connection lent by WithConnectionAsync.
    /// </summary>
    [LogException]
    public async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, byte[]>>> GetReactionPillsForMessagesAsync(
        IReadOnlyList<MessageData> messages,
        CancellationToken cancellationToken = default)
    {
        if (messages == null || messages.Count == 0)
        {
            return new Dictionary<string, IReadOnlyDictionary<string, byte[]>>(StringComparer.Ordinal);
        }

        var result = await WithConnectionAsync(async connection =>
            await ReactionPillCache.BuildPillsForMessagesAsync(connection, messages, cancellationToken, Logger));
        return result;
    }

    /// <summary>
    /// Loads reaction rows for the given parent guids in batches and groups them by parent. Each
    /// reaction's parent is extracted from its AssociatedMessageGuid by a CASE expression used both
    /// in the SELECT list and in the IN test. The IN test therefore compares the extracted parent,
    /// not the raw column. Parents without reactions get no key in the result.
    /// </summary>
    [LogException]
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<ReactionDetail>>> GetReactionDetailsForMessagesAsync(
        IReadOnlyList<string> parentIosGuids,
        CancellationToken cancellationToken = default)
    {
        // Null or empty input returns an empty dictionary with the default comparer, without
        // opening a connection.
        if (parentIosGuids is null || parentIosGuids.Count == 0)
        {
            return new Dictionary<string, IReadOnlyList<ReactionDetail>>();
        }

        // Extracts the parent message guid from a reaction's AssociatedMessageGuid.
        const string parentGuidExpression = """
            CASE
                WHEN r.AssociatedMessageGuid LIKE 'U+%:p:%/%' THEN
                    SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                WHEN r.AssociatedMessageGuid LIKE '%:p:%/%' THEN
                    SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                WHEN r.AssociatedMessageGuid LIKE '%:bp:%' THEN
                    SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, ':bp:') + 4)
                WHEN r.AssociatedMessageGuid LIKE 'p:%/%' THEN
                    SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                WHEN r.AssociatedMessageGuid LIKE 'bp:%' THEN
                    SUBSTR(r.AssociatedMessageGuid, 4)
                ELSE r.AssociatedMessageGuid
            END
            """;

        // One emoji resolver is created per call and shared across all batches.
        var emojiResolver = new ReactionEmojiResolver(Logger);
        // Buckets keep filling across batches. Keys are ordinal, so guids that differ only in case
        // stay apart.
        var byParent = new Dictionary<string, List<ReactionDetail>>(StringComparer.Ordinal);

        await WithConnectionAsync(async connection =>
        {
            // Batches of ReactionDetailsBatchSize keep each statement's host parameters well under
            // SQLite's limit. For example, 1200 guids run as three commands covering indexes
            // 0-499, 500-999 and 1000-1199. A guid given twice in one batch matches its reactions
            // once, but a guid given in two batches adds them twice.
            for (var batchStart = 0; batchStart < parentIosGuids.Count; batchStart += ReactionDetailsBatchSize)
            {
                // Cancellation is checked before each batch, and within a batch it is observed by
                // the reader calls.
                cancellationToken.ThrowIfCancellationRequested();
                var batchEnd = Math.Min(batchStart + ReactionDetailsBatchSize, parentIosGuids.Count);
                var placeholders = new List<string>(batchEnd - batchStart);

                await using var cmd = connection.CreateCommand();
                // CommandTimeout is in seconds, so each batch may run up to 120 seconds.
                cmd.CommandTimeout = 120;

                for (var i = batchStart; i < batchEnd; i++)
                {
                    // Placeholder numbers restart at @p0 in every batch, because each batch builds
                    // a new command.
                    var placeholder = $"@p{i - batchStart}";
                    placeholders.Add(placeholder);
                    cmd.Parameters.AddWithValue(placeholder, parentIosGuids[i]);
                }

                // The CASE tests run in order and the first match wins. "p:0/ABC" matches 'p:%/%'
                // and yields the text after the first "/", which is "ABC". "x:bp:ABC" yields the
                // text after ":bp:", and "bp:ABC" yields "ABC" via SUBSTR from the fourth
                // character. Any other value is compared whole. The ORDER BY groups rows by parent
                // and orders each group by MessageDate.
                cmd.CommandText = $"""
                    SELECT
                        r.IosGuid AS Guid,
                        r.AssociatedMessageType AS AssociatedMessageType,
                        r.AssociatedMessageGuid AS AssociatedMessageGuid,
                        r.Content AS Content,
                        CASE WHEN r.AssociatedMessageType IN (1000, 2007) THEN r.IosGuid ELSE NULL END AS StickerAttachmentGuid,
                        rxn_att.EmojiImageShortDescription AS EmojiImageShortDescription,
                        COALESCE(ct.DisplayName,
                                 (SELECT ci.Identifier FROM ContactIdentifiers ci
                                    WHERE ci.ContactId = r.SenderContactId AND ci.IsPrimary = 1
                                    LIMIT 1),
                                 '') AS SenderDisplayName,
                        r.MessageDate AS UtcTimestamp,
                        ({parentGuidExpression}) AS ParentIosGuid
                    FROM Messages r
                    LEFT JOIN Contacts ct ON r.SenderContactId = ct.ContactId
                    LEFT JOIN Attachments rxn_att ON rxn_att.MessageId = r.IosGuid
                    WHERE r.MessageType = 2
                      AND r.IsDeleted = 0
                      AND r.IosGuid IS NOT NULL
                      AND r.AssociatedMessageGuid IS NOT NULL
                      AND ({parentGuidExpression}) IN ({string.Join(",", placeholders)})
                    ORDER BY ParentIosGuid, r.MessageDate ASC
                    """;

                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // ParentIosGuid equals one of the requested guids, because the same expression
                    // drove the IN test.
                    var parentIosGuid = reader.GetRequired<string>("ParentIosGuid");
                    var associatedMessageType = reader.GetRequired<int>("AssociatedMessageType");
                    var associatedMessageGuid = reader.GetRequired<string>("AssociatedMessageGuid");
                    var content = reader.Get<string?>("Content");

                    // SenderDisplayName is never null, because the SQL falls back from the
                    // contact's name to its primary identifier and then to an empty string.
                    // StickerAttachmentGuid is the reaction's own IosGuid when
                    // AssociatedMessageType is 1000 or 2007, and null otherwise.
                    var detail = new ReactionDetail(
                        Guid: reader.GetRequired<string>("Guid"),
                        AssociatedMessageType: associatedMessageType,
                        Emoji: emojiResolver.ResolveEmoji(associatedMessageGuid, associatedMessageType, content),
                        StickerAttachmentGuid: reader.Get<string?>("StickerAttachmentGuid"),
                        SenderDisplayName: reader.GetRequired<string>("SenderDisplayName"),
                        UtcTimestamp: reader.GetRequired<DateTime>("UtcTimestamp"),
                        EmojiImageShortDescription: reader.Get<string?>("EmojiImageShortDescription"));

                    // A bucket is created on a parent's first reaction, and later rows for that
                    // parent are appended in MessageDate order.
                    if (!byParent.TryGetValue(parentIosGuid, out var bucket))
                    {
                        bucket = new List<ReactionDetail>();
                        byParent[parentIosGuid] = bucket;
                    }

                    bucket.Add(detail);
                }
            }

            // The batches' output is collected in byParent rather than returned from the lambda.
            return 0;
        });

        // Copies the buckets into a dictionary of read-only lists, with the same ordinal comparer
        // and exact capacity.
        var result = new Dictionary<string, IReadOnlyList<ReactionDetail>>(
            byParent.Count,
            StringComparer.Ordinal);
        foreach (var kvp in byParent)
        {
            result[kvp.Key] = kvp.Value;
        }

        return result;
    }

    /// <summary>
    /// Runs a full-text search across messages, newest first. It pages by keyset through AfterDate
    /// and AfterId and reads one look-ahead row.
    /// </summary>
    [LogException]
    public async Task<List<SearchResult>> SearchMessagesAsync(SearchMessagesRequest request, CancellationToken cancellationToken = default)
    {
        // Validate request
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            // A blank query is rejected here. A query made only of punctuation passes and simply
            // finds nothing.
            throw new ArgumentException("Query cannot be null or empty", nameof(request.Query));
        }

        if (request.PageSize <= 0)
        {
            throw new ArgumentException("Page size must be positive", nameof(request.PageSize));
        }

        try
        {
            // When there is no connection the result is an empty list.
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<SearchResult>();
            }

            await connection.OpenAsync(cancellationToken);

            ExecutePragma(connection);

            // The chat condition depends on ChatId being non-null, not non-blank, and @ChatId is
            // bound under the same test.
            var sqlQuery = BuildSearchMessagesQuery(request.ChatId is not null, request.Filter);

            using var command = new SqliteCommand(sqlQuery, connection);
            // The raw query goes through BuildFtsQuery, so "hello world" becomes "hello"*
            // "world"*.
            command.Parameters.AddWithValue("@Query", BuildFtsQuery(request.Query));
            if (request.ChatId is not null)
            {
                command.Parameters.AddWithValue("@ChatId", request.ChatId);
            }
            // The cursor date is bound as text in the round-trip layout m.MessageDate is written in,
            // and m.MessageDate is compared against that text.
            command.Parameters.AddWithValue("@AfterDate", (object?)request.AfterDate?.ToString("O", CultureInfo.InvariantCulture) ?? DBNull.Value);
            // With @AfterDate NULL the whole cursor clause is true and @AfterId is not consulted,
            // so a first-page request can leave AfterId unset.
            command.Parameters.AddWithValue("@AfterId", (object?)request.AfterId ?? DBNull.Value);
            // One extra row tells the caller whether another page exists
            command.Parameters.AddWithValue("@PageSize", request.PageSize + 1);
            // Binds the parameters of the filter clause that BuildSearchMessagesQuery appended.
            AddFilterParameters(command, request.Filter);

            var results = await ExecuteReaderAsync(
                command,
                "SearchMessagesAsync",
                reader => MapSearchResult(reader),
                cancellationToken);

            LogDebug(Device, "Retrieved {Count} search results for query '{Query}'", results.Count, request.Query);
            return results;
        }
        catch (OperationCanceledException)
        {
            LogDebug(Device, "SearchMessages cancelled (client disconnected or request aborted)");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to search messages for query '{Query}'", request.Query);
            throw;
        }
    }

    /// <summary>
    /// Runs a substring search over contact names and identifiers. It returns at most 100
    /// non-deleted contacts ordered by display name, with no paging.
    /// </summary>
    [LogException]
    public async Task<List<ContactData>> SearchContactsAsync(SearchContactsRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Query))
        {
            throw new ArgumentException("Query cannot be null or empty", nameof(request.Query));
        }

        try
        {
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<ContactData>();
            }

            await connection.OpenAsync(cancellationToken);

            ExecutePragma(connection);

            // The LEFT JOIN gives one row per identifier, and DISTINCT collapses a contact matched
            // through several identifiers back to one row. A contact with no identifiers can still
            // match on its name.
            const string sqlQuery = """
                SELECT DISTINCT c.ContactId, c.DisplayName, c.IsDeleted, c.CreatedAt, c.UpdatedAt, c.PhotoData,
                       (SELECT ci2.Identifier FROM ContactIdentifiers ci2 WHERE ci2.ContactId = c.ContactId AND ci2.IsPrimary = 1 LIMIT 1) as Identifier
                FROM Contacts c
                LEFT JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId
                WHERE c.IsDeleted = 0
                  AND (c.DisplayName LIKE @Query OR ci.Identifier LIKE @Query)
                ORDER BY c.DisplayName
                LIMIT 100
                """;

            using var command = new SqliteCommand(sqlQuery, connection);
            // The query is wrapped in % on both sides, as in GetChats. LIKE ignores case for ASCII
            // letters.
            command.Parameters.AddWithValue("@Query", $"%{request.Query}%");

            var results = await ExecuteReaderAsync(
                command,
                "SearchContactsAsync",
                reader => MapContactData(reader),
                cancellationToken);

            LogDebug(Device, "Retrieved {Count} contact search results for query '{Query}'", results.Count, request.Query);
            return results;
        }
        catch (OperationCanceledException)
        {
            LogDebug(Device, "SearchContacts cancelled (client disconnected or request aborted)");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to search contacts for query '{Query}'", request.Query);
            throw;
        }
    }

    /// <summary>
    /// Lists the non-deleted attachments of one message, oldest attachment first. The INNER JOIN to
    /// Messages drops attachments whose owning message row is absent. When WindowStart is set, it
    /// also drops attachments of a message dated before it.
    /// </summary>
    [LogException]
    public async Task<List<Attachment>> GetAttachmentsForMessageAsync(GetAttachmentsRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.MessageId))
        {
            throw new ArgumentException("MessageId cannot be null or empty", nameof(request.MessageId));
        }

        try
        {
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<Attachment>();
            }

            await connection.OpenAsync(cancellationToken);

            ExecutePragma(connection);

            // The window start restricts on the owning message's date, not the attachment's.
            var sqlQuery = """
                SELECT a.AttachmentId, a.MessageId, a.FilePath, a.FileName, a.MimeType, a.FileSize,
                       a.IsDeleted, a.DeletedAt, a.CreatedAt, a.UpdatedAt,
                       a.Width, a.Height, a.RotatedWidth, a.RotatedHeight, a.Rotation,
                       a.Uti, a.IsLivePhoto, a.IsLivePhotoAuto, a.HasVitality, a.LivePhotoVariation
                FROM Attachments a
                INNER JOIN Messages m ON m.MessageId = a.MessageId
                WHERE a.MessageId = @MessageId AND a.IsDeleted = 0
                """ + (request.WindowStart.HasValue ? " AND m.MessageDate >= @WindowStart" : string.Empty) + " ORDER BY a.CreatedAt ASC";

            using var command = new SqliteCommand(sqlQuery, connection);
            command.Parameters.AddWithValue("@MessageId", request.MessageId);
            // Binds @WindowStart under the same HasValue test that appended the window condition
            // to the SQL.
            BindWindowStart(command, request.WindowStart);

            var results = await ExecuteReaderAsync(
                command,
                "GetAttachmentsForMessageAsync",
                reader => MapAttachment(reader),
                cancellationToken);

            LogDebug(Device, "Retrieved {Count} attachments for message {MessageId}", results.Count, request.MessageId);
            return results;
        }
        catch (OperationCanceledException)
        {
            LogDebug(Device, "GetAttachments cancelled (client disconnected or request aborted)");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get attachments for message {MessageId}", request.MessageId);
            throw;
        }
    }

    /// <summary>
    /// Lists the attachments of every message in a chat, selecting through the joined Messages
    /// row's ChatId. It applies the same deletion, window and CreatedAt ordering rules as the
    /// single-message listing.
    /// </summary>
    [LogException]
    public async Task<List<Attachment>> GetAttachmentsForChatAsync(GetAttachmentsForChatRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.ChatId))
        {
            throw new ArgumentException("ChatId cannot be null or empty", nameof(request.ChatId));
        }

        try
        {
            using var connection = GetConnection(true);
            if (connection == null)
            {
                return new List<Attachment>();
            }

            await connection.OpenAsync(cancellationToken);

            ExecutePragma(connection);

            var sqlQuery = """
                SELECT a.AttachmentId, a.MessageId, a.FilePath, a.FileName, a.MimeType, a.FileSize,
                       a.IsDeleted, a.DeletedAt, a.CreatedAt, a.UpdatedAt,
                       a.Width, a.Height, a.RotatedWidth, a.RotatedHeight, a.Rotation,
                       a.Uti, a.IsLivePhoto, a.IsLivePhotoAuto, a.HasVitality, a.LivePhotoVariation
                FROM Attachments a
                INNER JOIN Messages m ON m.MessageId = a.MessageId
                WHERE m.ChatId = @ChatId AND a.IsDeleted = 0
                """ + (request.WindowStart.HasValue ? " AND m.MessageDate >= @WindowStart" : string.Empty) + " ORDER BY a.CreatedAt ASC";

            using var command = new SqliteCommand(sqlQuery, connection);
            command.Parameters.AddWithValue("@ChatId", request.ChatId);
            BindWindowStart(command, request.WindowStart);

            var results = await ExecuteReaderAsync(
                command,
                "GetAttachmentsForChatAsync",
                reader => MapAttachment(reader),
                cancellationToken);

            LogDebug(Device, "Retrieved {Count} attachments for chat {ChatId}", results.Count, request.ChatId);
            return results;
        }
        catch (OperationCanceledException)
        {
            LogDebug(Device, "GetAttachmentsForChat cancelled");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get attachments for chat {ChatId}", request.ChatId);
            throw;
        }
    }

    /// <summary>Binds @WindowStart as a round-trip date string when a window start is given.</summary>
    private static void BindWindowStart(SqliteCommand command, DateTime? windowStart)
    {
        // When there is no window, nothing is bound, and each query that calls this appends its
        // window condition under the same test. The "O" format gives round-trip text, so
        // MessageDate >= @WindowStart compares the column against that text.
        if (windowStart.HasValue)
        {
            command.Parameters.AddWithValue("@WindowStart", windowStart.Value.ToString("O"));
        }
    }
}
