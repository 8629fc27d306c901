/*
 * Reads integrity-audit records from the SQLite store: per-chat summary rows from ChatIntegrity,
 * and per-message rows from MessageIntegrity joined with Messages for bundle IDs, dates and
 * attributed bodies. Each public method opens a connection from the base Repository and builds one
 * parameterized command. It then hands the command, an operation name and a row mapper to the base
 * ExecuteSingleAsync, ExecuteReaderAsync or ExecuteScalarAsync helpers. Optional filters are bound
 * as DBNull so that one SQL text serves both filtered and unfiltered calls. Most message queries
 * leave out rows whose Resolution is "empty".
 */
using WeltaVio.Core.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// The primary-constructor arguments are forwarded unchanged to Repository together with a fixed
/// name string, and all data access below goes through that base class.
/// </summary>
public sealed class IntegrityRepository(
    IDeviceContextAccessor contextAccessor,
    IScopedConnectionFactory connectionFactory,
    ILogger<IntegrityRepository> logger)
    : Repository(contextAccessor, connectionFactory, logger, "IntegrityRepository"), IIntegrityRepository
{
    /// <inheritdoc />
    public async Task<ChatIntegrity?> GetChatIntegrityAsync(string chatId, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace chatId throws before any connection is opened, so no query
        // runs for a blank key.
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ArgumentException("ChatId is required", nameof(chatId));

        // Both the connection and the command are declared with await using and are disposed only
        // after the awaited ExecuteSingleAsync returns, so the mapper runs while they are still
        // open.
        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // Read the display name from Chats so consumers showing GUID chats
        // don't have to do a second lookup.
        cmd.CommandText = """
            SELECT ci.ChatId, ci.IosSourceCount, ci.ExtractedCount, ci.ResolvedCount, ci.UnresolvedCount,
                   ci.PlaceholderOnlyCount, ci.BundleContentCount, ci.FilteredReactionCount, ci.FilteredReplyCount,
                   ci.IntegrityStatus, ci.LastAuditedAt,
                   c.DisplayName AS DisplayName
            FROM ChatIntegrity ci
            LEFT JOIN Chats c ON ci.ChatId = c.ChatId
            WHERE ci.ChatId = @ChatId
            """;
        cmd.Parameters.AddWithValue("@ChatId", chatId);

        // DisplayName can be null here because of the LEFT JOIN: a ChatIntegrity row with no
        // matching Chats row is still returned.
        return await ExecuteSingleAsync(
            cmd,
            "GetChatIntegrityAsync",
            MapChatIntegrity,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ChatIntegrity>> GetAllChatIntegrityAsync(
        IntegrityStatus? filter,
        CancellationToken cancellationToken)
    {
        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // The "@StatusFilter IS NULL OR" guard lets a single statement cover both cases, and ORDER
        // BY ChatId keeps the list order stable between calls.
        cmd.CommandText = """
            SELECT ci.ChatId, ci.IosSourceCount, ci.ExtractedCount, ci.ResolvedCount, ci.UnresolvedCount,
                   ci.PlaceholderOnlyCount, ci.BundleContentCount, ci.FilteredReactionCount, ci.FilteredReplyCount,
                   ci.IntegrityStatus, ci.LastAuditedAt,
                   c.DisplayName AS DisplayName
            FROM ChatIntegrity ci
            LEFT JOIN Chats c ON ci.ChatId = c.ChatId
            WHERE (@StatusFilter IS NULL OR ci.IntegrityStatus = @StatusFilter)
            ORDER BY ci.ChatId
            """;
        // With no filter, DBNull makes the IS NULL branch true for every row. Otherwise ToDbValue
        // converts the enum to the stored form that FromDbValue reads back in MapChatIntegrity, so
        // those two conversions must stay in step.
        cmd.Parameters.AddWithValue(
            "@StatusFilter",
            filter.HasValue ? IntegrityStatusValues.ToDbValue(filter.Value) : DBNull.Value);

        return await ExecuteReaderAsync(
            cmd,
            "GetAllChatIntegrityAsync",
            MapChatIntegrity,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MessageIntegrity>> GetMessageIntegrityForChatAsync(
        string chatId,
        bool includeEmpty = false,
        CancellationToken cancellationToken = default)
    {
        // Blank chat IDs are rejected before any query runs, as in the other per-chat lookups.
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ArgumentException("ChatId is required", nameof(chatId));

        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // Join Messages so we can surface the balloon bundle ID.
        // NULL when the message has no payload bundle id (typical text rows)
        // or when no matching message row exists.
        cmd.CommandText = """
            SELECT mi.MessageId, mi.ChatId, mi.IosGuid, mi.Resolution,
                   mi.LayoutFingerprint, mi.DiagnosticNotes, mi.DiscoveredAt,
                   m.BalloonBundleId AS BalloonBundleId
            FROM MessageIntegrity mi
            LEFT JOIN Messages m ON m.MessageId = mi.MessageId
            WHERE mi.ChatId = @ChatId
              AND (@IncludeEmpty = 1 OR mi.Resolution != @EmptyResolution)
            ORDER BY mi.DiscoveredAt, mi.MessageId
            """;
        cmd.Parameters.AddWithValue("@ChatId", chatId);
        // The flag is bound as 1 or 0 for the SQL comparison. With includeEmpty false, "0 = 1" is
        // false, so only rows whose Resolution differs from "empty" pass. With true, every row for
        // the chat is returned.
        cmd.Parameters.AddWithValue("@IncludeEmpty", includeEmpty ? 1 : 0);
        cmd.Parameters.AddWithValue("@EmptyResolution", "empty");

        // This mapper repeats MapIntegrity's fields but reads BalloonBundleId directly, because
        // this query always projects that column.
        return await ExecuteReaderAsync(
            cmd,
            "GetMessageIntegrityForChatAsync",
            reader => new MessageIntegrity
            {
                MessageId = reader.GetRequired<string>("MessageId"),
                ChatId = reader.GetRequired<string>("ChatId"),
                IosGuid = reader.Get<string>("IosGuid"),
                Resolution = reader.GetRequired<string>("Resolution"),
                LayoutFingerprint = reader.Get<string>("LayoutFingerprint"),
                DiagnosticNotes = reader.Get<string>("DiagnosticNotes"),
                DiscoveredAt = reader.GetRequired<DateTime>("DiscoveredAt"),
                BalloonBundleId = reader.Get<string>("BalloonBundleId"),
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string?> GetChatIdForMessageAsync(string messageId, CancellationToken cancellationToken)
    {
        // A blank messageId throws ArgumentException before a connection is opened.
        if (string.IsNullOrWhiteSpace(messageId))
            throw new ArgumentException("MessageId is required", nameof(messageId));

        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // LIMIT 1 keeps the result to a single ChatId value for the message.
        cmd.CommandText = """
            SELECT ChatId
            FROM MessageIntegrity
            WHERE MessageId = @MessageId
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@MessageId", messageId);

        return await ExecuteSingleAsync(
            cmd,
            "GetChatIdForMessageAsync",
            reader => reader.GetRequired<string>("ChatId"),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string?> GetFirstUnresolvedMessageIdAsync(
        string chatId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ArgumentException("ChatId is required", nameof(chatId));

        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();

        // Both "unresolved" and "bundle_content" rows count as candidates. The INNER JOIN drops
        // integrity rows whose message is absent from Messages, since MessageDate is needed for
        // ordering. MessageId breaks ties between messages with the same date.
        cmd.CommandText = """
            SELECT mi.MessageId
            FROM MessageIntegrity mi
            INNER JOIN Messages m ON m.MessageId = mi.MessageId
            WHERE mi.ChatId = @ChatId
              AND mi.Resolution IN (@UnresolvedResolution, @BundleContentResolution)
            ORDER BY m.MessageDate ASC, mi.MessageId ASC
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@ChatId", chatId);
        cmd.Parameters.AddWithValue("@UnresolvedResolution", "unresolved");
        cmd.Parameters.AddWithValue("@BundleContentResolution", "bundle_content");

        return await ExecuteSingleAsync(
            cmd,
            "GetFirstUnresolvedMessageIdAsync",
            reader => reader.GetRequired<string>("MessageId"),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MessageIntegrityWithBody>> GetUnresolvedAttributedBodiesAsync(
        string? chatId,
        string? messageId,
        CancellationToken cancellationToken)
    {
        // Both filters are optional. Passing neither returns every non-empty integrity row that
        // has a matching message, across all chats.
        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();
        // The INNER JOIN is needed for AttributedBody, MessageDate and IsSent, so integrity rows
        // without a Messages row never appear. Results are grouped by chat and then ordered
        // chronologically.
        cmd.CommandText = """
            SELECT mi.MessageId, mi.ChatId, mi.IosGuid, mi.Resolution, mi.LayoutFingerprint,
                   mi.DiagnosticNotes, mi.DiscoveredAt,
                   m.AttributedBody  AS AttributedBody,
                   m.MessageDate     AS MessageDate,
                   m.IsSent          AS IsSent,
                   m.BalloonBundleId AS BalloonBundleId
            FROM MessageIntegrity mi
            INNER JOIN Messages m ON mi.MessageId = m.MessageId
            WHERE mi.Resolution != @EmptyResolution
              AND (@ChatIdFilter IS NULL OR mi.ChatId = @ChatIdFilter)
              AND (@MessageIdFilter IS NULL OR mi.MessageId = @MessageIdFilter)
            ORDER BY mi.ChatId, m.MessageDate, mi.MessageId
            """;
        cmd.Parameters.AddWithValue("@EmptyResolution", "empty");
        // Whitespace is treated the same as null. For example, chatId " " binds DBNull, the IS
        // NULL branch matches, and the chat filter is disabled instead of matching nothing.
        cmd.Parameters.AddWithValue("@ChatIdFilter", string.IsNullOrWhiteSpace(chatId) ? DBNull.Value : chatId);
        cmd.Parameters.AddWithValue("@MessageIdFilter", string.IsNullOrWhiteSpace(messageId) ? DBNull.Value : messageId);

        // MapIntegrity is reused here. Because this query projects BalloonBundleId, its HasColumn
        // check succeeds and the bundle ID is filled both inside Integrity and on the outer
        // object.
        return await ExecuteReaderAsync(cmd, "GetUnresolvedAttributedBodiesAsync", reader => new MessageIntegrityWithBody
        {
            Integrity = MapIntegrity(reader),
            AttributedBody = ReadBlob(reader, "AttributedBody"),
            MessageDate = reader.GetRequired<DateTime>("MessageDate"),
            IsSent = reader.GetRequired<bool>("IsSent"),
            BalloonBundleId = reader.Get<string>("BalloonBundleId"),
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> GetTotalChatsWithFailuresAsync(CancellationToken cancellationToken)
    {
        await using var connection = await GetConnectionAsync();
        await using var cmd = connection.CreateCommand();
        // This counts each chat once if it has at least one integrity row whose Resolution is not
        // "empty", however many such rows it has.
        cmd.CommandText = """
            SELECT COUNT(DISTINCT ChatId)
            FROM MessageIntegrity
            WHERE Resolution != @EmptyResolution
            """;
        cmd.Parameters.AddWithValue("@EmptyResolution", "empty");

        var scalar = await ExecuteScalarAsync(cmd, "GetTotalChatsWithFailuresAsync", cancellationToken);
        // SQLite integer results arrive as long and are narrowed with a cast. Any other boxed type
        // goes through Convert.ToInt32, and a null scalar yields 0.
        return scalar is long value ? (int)value : Convert.ToInt32(scalar ?? 0);
    }

    /// <summary>
    /// Builds a MessageIntegrity from the current row. In this class it is called by
    /// GetUnresolvedAttributedBodiesAsync.
    /// </summary>
    private static MessageIntegrity MapIntegrity(SqliteDataReader reader)
    {
        return new MessageIntegrity
        {
            MessageId = reader.GetRequired<string>("MessageId"),
            ChatId = reader.GetRequired<string>("ChatId"),
            IosGuid = reader.Get<string>("IosGuid"),
            Resolution = reader.GetRequired<string>("Resolution"),
            LayoutFingerprint = reader.Get<string>("LayoutFingerprint"),
            DiagnosticNotes = reader.Get<string>("DiagnosticNotes"),
            DiscoveredAt = reader.GetRequired<DateTime>("DiscoveredAt"),
            // Column missing on source DBs that predate the additive migration —
            // don't fail the whole query, just leave the bundle ID unset.
            BalloonBundleId = HasColumn(reader, "BalloonBundleId")
                ? reader.Get<string>("BalloonBundleId")
                : null,
        };
    }

    /// <summary>
    /// Scans the reader's column names with an ordinal, case-sensitive comparison. It runs once per
    /// mapped row, so the cost is FieldCount string comparisons per row.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static byte[]? ReadBlob(SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        // A SQL NULL becomes a null array instead of an exception. Non-null values are cast from
        // GetValue to byte[], so the column has to hold blob data.
        return reader.IsDBNull(ordinal) ? null : (byte[])reader.GetValue(ordinal);
    }

    /// <summary>
    /// Serves both chat queries, which project the same column list. The count columns are read as
    /// long, IntegrityStatus is converted back from its stored string, and only DisplayName may be
    /// null.
    /// </summary>
    private static ChatIntegrity MapChatIntegrity(SqliteDataReader reader) => new()
    {
        ChatId = reader.GetRequired<string>("ChatId"),
        IosSourceCount = reader.GetRequired<long>("IosSourceCount"),
        ExtractedCount = reader.GetRequired<long>("ExtractedCount"),
        ResolvedCount = reader.GetRequired<long>("ResolvedCount"),
        UnresolvedCount = reader.GetRequired<long>("UnresolvedCount"),
        PlaceholderOnlyCount = reader.GetRequired<long>("PlaceholderOnlyCount"),
        BundleContentCount = reader.GetRequired<long>("BundleContentCount"),
        FilteredReactionCount = reader.GetRequired<long>("FilteredReactionCount"),
        FilteredReplyCount = reader.GetRequired<long>("FilteredReplyCount"),
        IntegrityStatus = IntegrityStatusValues.FromDbValue(reader.GetRequired<string>("IntegrityStatus")),
        LastAuditedAt = reader.GetRequired<DateTime>("LastAuditedAt"),
        DisplayName = reader.Get<string>("DisplayName"),
    };
}
