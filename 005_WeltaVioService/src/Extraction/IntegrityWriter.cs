/*
 * Records the integrity audit of a batch of captured messages in SQLite. WriteAsync groups the
 * records by ChatId and forms the union of chat ids from those records and from the supplied
 * source counts. It then runs the message-row writer followed by the chat-row writer on one
 * transaction and one UTC timestamp, and commits only after both have finished. Each writer
 * prepares a single parameterized command, binds the shared timestamp once, and re-executes the
 * command with fresh per-row values.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Persists the two integrity tables:
/// <list type="bullet">
/// <item><description><b>MessageIntegrity</b> — one row per captured record that is not clean, keyed by its message id.</description></item>
/// <item><description><b>ChatIntegrity</b> — the conservation audit, one upserted row per ChatId. The iOS-source count comes from
/// the supplied <c>iosSourceCountsByChatId</c> dictionary; the extracted / resolved / unresolved / placeholder-only /
/// bundle-content counts are computed here from the captured records; FilteredReactionCount / FilteredReplyCount are written as 0.
/// IntegrityStatus is stored as a string via <see cref="IntegrityStatusValues"/>.</description></item>
/// </list>
///
/// Idempotent — every write is an UPSERT keyed on the natural PK (MessageId / ChatId). Both tables are written inside ONE SQLite
/// transaction so a partial integrity write cannot leave MessageIntegrity and ChatIntegrity disagreeing; if any write fails
/// before commit the whole transaction rolls back.
/// </summary>
public sealed class IntegrityWriter : ComponentBase, IIntegrityWriter
{
    /// <summary>
    /// Only hands the logger and class name to ComponentBase; the writer keeps no state of its own
    /// between calls.
    /// </summary>
    public IntegrityWriter(ILogger<IntegrityWriter> logger)
        : base(logger, nameof(IntegrityWriter))
    {
    }

    /// <inheritdoc />
    public async Task WriteAsync(SqliteConnection connection, IReadOnlyList<MessageIntegrityRecord> records, IReadOnlyDictionary<string, long> iosSourceCountsByChatId, CancellationToken cancellationToken)
    {
        // These checks throw before any transaction is opened, so a null argument writes nothing.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(iosSourceCountsByChatId);

        // Grouping once lets the chat writer look up a chat's records directly instead of
        // rescanning the whole list for every chat.
        var recordsByChat = records.GroupBy(r => r.ChatId).ToDictionary(g => g.Key, g => g.ToList());
        // The union gives a row to chats known only from source counts, where extracted is 0, and
        // to chats known only from records, where the source count defaults to 0; either case
        // fails conservation unless the other side is also 0.
        var allChatIds = new HashSet<string>(iosSourceCountsByChatId.Keys);
        foreach (var r in records) allChatIds.Add(r.ChatId);
        // Captured once, so every DiscoveredAt and LastAuditedAt in the batch carries the same
        // instant.
        var now = DateTime.UtcNow;

        // BeginTransactionAsync returns the base DbTransaction, so it is cast to the SQLite type
        // that SqliteCommand.Transaction expects.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await WriteMessageIntegrityRowsAsync(connection, transaction, records, now, cancellationToken);
            await WriteChatIntegrityRowsAsync(connection, transaction, allChatIds, recordsByChat, iosSourceCountsByChatId, now, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // The bare throw rethrows the original exception with its stack after rollback; the
            // await using then disposes the transaction.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    private static async Task WriteMessageIntegrityRowsAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<MessageIntegrityRecord> records, DateTime discoveredAt, CancellationToken cancellationToken)
    {
        // The "O" format is round-trip ISO 8601 text, which keeps the full precision and sorts
        // correctly as a string.
        var ts = discoveredAt.ToString("O");
        await using var cmd = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to execute a command on a connection with an open
        // transaction unless the command is enlisted in it.
        cmd.Transaction = transaction;
        cmd.CommandText = @"
            INSERT INTO MessageIntegrity (MessageId, ChatId, IosGuid, Resolution, LayoutFingerprint, DiagnosticNotes, DiscoveredAt)
            VALUES (@MessageId, @ChatId, @IosGuid, @Resolution, @LayoutFingerprint, @DiagnosticNotes, @DiscoveredAt)
            ON CONFLICT(MessageId) DO UPDATE SET
                ChatId = excluded.ChatId,
                IosGuid = excluded.IosGuid,
                Resolution = excluded.Resolution,
                LayoutFingerprint = excluded.LayoutFingerprint,
                DiagnosticNotes = excluded.DiagnosticNotes,
                DiscoveredAt = excluded.DiscoveredAt";

        // Parameters are created once and their values are overwritten for each record, so one
        // prepared command serves the whole loop.
        var pMessageId = cmd.Parameters.Add("@MessageId", SqliteType.Text);
        var pChatId = cmd.Parameters.Add("@ChatId", SqliteType.Text);
        var pIosGuid = cmd.Parameters.Add("@IosGuid", SqliteType.Text);
        var pResolution = cmd.Parameters.Add("@Resolution", SqliteType.Text);
        var pFingerprint = cmd.Parameters.Add("@LayoutFingerprint", SqliteType.Text);
        var pNotes = cmd.Parameters.Add("@DiagnosticNotes", SqliteType.Text);
        var pDiscoveredAt = cmd.Parameters.Add("@DiscoveredAt", SqliteType.Text);
        pDiscoveredAt.Value = ts;

        foreach (var r in records)
        {
            // Clean records get no MessageIntegrity row; they are only counted in ChatIntegrity.
            if (ResolutionKindMapping.IsClean(r.Kind)) continue;
            pMessageId.Value = r.MessageId;
            pChatId.Value = r.ChatId;
            // Null properties are bound as DBNull so the column stores SQL NULL; a parameter left
            // with a null Value is not accepted at execution.
            pIosGuid.Value = (object?)r.IosGuid ?? DBNull.Value;
            pResolution.Value = ResolutionKindMapping.ToDbValue(r.Kind);
            pFingerprint.Value = (object?)r.LayoutFingerprint ?? DBNull.Value;
            pNotes.Value = (object?)r.DiagnosticNote ?? DBNull.Value;
            // Executes once per non-clean record; if two records share a MessageId, the later one
            // overwrites the earlier through the upsert.
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    private async Task WriteChatIntegrityRowsAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyCollection<string> allChatIds, IReadOnlyDictionary<string, List<MessageIntegrityRecord>> recordsByChat, IReadOnlyDictionary<string, long> iosSourceCountsByChatId, DateTime auditedAt, CancellationToken cancellationToken)
    {
        var ts = auditedAt.ToString("O");
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Upsert on ChatId; every column, including the filtered counts, is overwritten on conflict.
        cmd.CommandText = @"
            INSERT INTO ChatIntegrity
                (ChatId, IosSourceCount, ExtractedCount, ResolvedCount, UnresolvedCount,
                 PlaceholderOnlyCount, BundleContentCount, FilteredReactionCount, FilteredReplyCount,
                 IntegrityStatus, LastAuditedAt)
            VALUES
                (@ChatId, @IosSourceCount, @ExtractedCount, @ResolvedCount, @UnresolvedCount,
                 @PlaceholderOnlyCount, @BundleContentCount, @FilteredReactionCount, @FilteredReplyCount,
                 @IntegrityStatus, @LastAuditedAt)
            ON CONFLICT(ChatId) DO UPDATE SET
                IosSourceCount = excluded.IosSourceCount,
                ExtractedCount = excluded.ExtractedCount,
                ResolvedCount = excluded.ResolvedCount,
                UnresolvedCount = excluded.UnresolvedCount,
                PlaceholderOnlyCount = excluded.PlaceholderOnlyCount,
                BundleContentCount = excluded.BundleContentCount,
                FilteredReactionCount = excluded.FilteredReactionCount,
                FilteredReplyCount = excluded.FilteredReplyCount,
                IntegrityStatus = excluded.IntegrityStatus,
                LastAuditedAt = excluded.LastAuditedAt";

        var pChatId = cmd.Parameters.Add("@ChatId", SqliteType.Text);
        var pIos = cmd.Parameters.Add("@IosSourceCount", SqliteType.Integer);
        var pExtracted = cmd.Parameters.Add("@ExtractedCount", SqliteType.Integer);
        var pResolved = cmd.Parameters.Add("@ResolvedCount", SqliteType.Integer);
        var pUnresolved = cmd.Parameters.Add("@UnresolvedCount", SqliteType.Integer);
        var pPlaceholderOnly = cmd.Parameters.Add("@PlaceholderOnlyCount", SqliteType.Integer);
        var pBundleContent = cmd.Parameters.Add("@BundleContentCount", SqliteType.Integer);
        var pFilteredReaction = cmd.Parameters.Add("@FilteredReactionCount", SqliteType.Integer);
        var pFilteredReply = cmd.Parameters.Add("@FilteredReplyCount", SqliteType.Integer);
        var pStatus = cmd.Parameters.Add("@IntegrityStatus", SqliteType.Text);
        var pAuditedAt = cmd.Parameters.Add("@LastAuditedAt", SqliteType.Text);
        pAuditedAt.Value = ts;

        foreach (var chatId in allChatIds)
        {
            // A chat with no captured records gets an empty list, so all of its derived counts are
            // 0.
            var recordsForChat = recordsByChat.TryGetValue(chatId, out var v) ? v : [];
            var extractedCount = recordsForChat.Count;
            // IsClean is the same test that skips MessageIntegrity rows, so for a chat with
            // distinct message ids the message rows written equal extracted minus resolved.
            var resolvedCount = recordsForChat.Count(r => ResolutionKindMapping.IsClean(r.Kind));
            var unresolvedCount = recordsForChat.Count(r => r.Kind == ResolutionKind.Unresolved);
            var placeholderOnlyCount = recordsForChat.Count(r => r.Kind == ResolutionKind.PlaceholderOnly);
            var bundleContentCount = recordsForChat.Count(r => r.Kind == ResolutionKind.BundleContent);
            // A chat absent from the dictionary leaves iosSourceCount at its default of 0.
            iosSourceCountsByChatId.TryGetValue(chatId, out var iosSourceCount);
            // Example: source 10, extracted 9 means conservation fails; source 9, extracted 9
            // means it holds, whatever the resolution kinds are.
            var conservationHolds = iosSourceCount == extractedCount;

            // Checked in order Critical, Failed, Warning, Passed. For example, counts 5 and 5 with
            // 0 unresolved and 2 bundle-content records give Warning. Placeholder-only records
            // never change the status.
            var status = !conservationHolds
                ? IntegrityStatus.Critical
                : unresolvedCount > 0
                    ? IntegrityStatus.Failed
                    : bundleContentCount > 0
                        ? IntegrityStatus.Warning
                        : IntegrityStatus.Passed;

            if (!conservationHolds)
            {
                // The delta is source minus extracted, so it is positive when records are missing.
                // Both filtered values are logged as literal 0. The failure is only logged; the
                // row is still written with Critical status and no exception is raised.
                LogError("ChatIntegrity conservation FAIL for ChatId {ChatId}: iOS source = {Ios}, extracted = {Extracted}, filteredReaction = {FilteredReaction}, filteredReply = {FilteredReply} (delta = {Delta})",
                    chatId, iosSourceCount, extractedCount, 0L, 0L, iosSourceCount - extractedCount);
            }

            pChatId.Value = chatId;
            pIos.Value = iosSourceCount;
            pExtracted.Value = extractedCount;
            pResolved.Value = resolvedCount;
            pUnresolved.Value = unresolvedCount;
            pPlaceholderOnly.Value = placeholderOnlyCount;
            pBundleContent.Value = bundleContentCount;
            // Filtered-out counts are always written as 0.
            pFilteredReaction.Value = 0L;
            pFilteredReply.Value = 0L;
            // The enum is stored as its string form, so readers must compare against the same
            // mapping.
            pStatus.Value = IntegrityStatusValues.ToDbValue(status);
            // One upsert per chat id; HashSet enumeration order is unspecified, so rows are
            // written in no fixed order.
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
