/*
 * Re-decodes message bodies that an earlier audit left marked unresolved, writes any recovered
 * text into the stored messages, and refreshes each affected chat's integrity summary.
 * ReAuditAsync first reads all candidate rows and runs each body through ContentResolver in
 * memory, with no transaction open. Only then does it open one transaction to backfill
 * Messages.Content, delete the healed MessageIntegrity rows and recompute ChatIntegrity, in that
 * order. The recompute must run after the deletes because it counts whatever unresolved rows
 * remain. A failure in any step rolls back all three, so content, integrity rows and chat counts
 * are written together or not at all.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using System.Data;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Re-resolves every unresolved-integrity row against the decoder.
///
/// We query <c>MessageIntegrity</c> + <c>Messages.AttributedBody</c> directly;
/// the data is already in our managed DB, so it is simply re-decoded.
/// </summary>
public sealed class IntegrityReAuditor : ComponentBase, IIntegrityReAuditor
{
    /// <summary>
    /// Decoder consulted for every body; the constructor rejects a null one.
    /// </summary>
    private readonly ContentResolver _contentResolver;

    public IntegrityReAuditor(
        ILogger<IntegrityReAuditor> logger,
        ContentResolver contentResolver) : base(logger, "IntegrityReAuditor")
    {
        _contentResolver = contentResolver ?? throw new ArgumentNullException(nameof(contentResolver));
    }

    /// <summary>
    /// Returns the number of scanned, healed and still-unresolved rows plus the chats touched. For
    /// example, if 10 candidate rows are read and 7 decode to non-empty text, the result is 10
    /// scanned, 7 healed and 3 remaining, with the distinct chat ids of those 7.
    /// </summary>
    public async Task<IntegrityReAuditResult> ReAuditAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (connection == null) throw new ArgumentNullException(nameof(connection));

        var unresolved = await ReadUnresolvedRowsAsync(connection, cancellationToken);

        // Returning early here avoids opening a transaction when nothing qualifies. Rows with null
        // or empty bodies never reach this count because the query filters them out.
        if (unresolved.Count == 0)
        {
            LogInfo("Re-audit: no unresolved rows to scan");
            return new IntegrityReAuditResult(0, 0, 0, Array.Empty<string>());
        }

        LogInfo("Re-audit: scanning {Count} unresolved rows", unresolved.Count);

        // The list and the dictionary hold the same ids: the list drives the integrity-row delete
        // and the dictionary drives the content backfill. Both are sized for the case where every
        // row heals. The HashSet collapses chats so each one is recomputed once, even when several
        // of its messages heal.
        var healedMessageIds = new List<string>(unresolved.Count);
        var healedContentByMessageId = new Dictionary<string, string>(unresolved.Count);
        var affectedChatIds = new HashSet<string>();
        var stillUnresolved = 0;

        foreach (var row in unresolved)
        {
            // Checked once per row; nothing has been written yet, so cancelling during this loop
            // leaves the database unchanged.
            cancellationToken.ThrowIfCancellationRequested();

            // Pass no embedded records — only the AttributedBody tier matters for decode.
            var resolution = _contentResolver.Resolve(null, row.AttributedBody, null, null);

            // A row counts as healed only when the resolver attributes its result to the
            // AttributedBody tier and returns non-empty text. Any other kind, or an empty string,
            // keeps the row unresolved.
            if (resolution.Kind == ResolutionKind.AttributedBody && !string.IsNullOrEmpty(resolution.Content))
            {
                healedMessageIds.Add(row.MessageId);
                // The indexer overwrites a repeated MessageId instead of throwing, while the list
                // would hold it twice and the delete would simply run twice.
                healedContentByMessageId[row.MessageId] = resolution.Content!;
                affectedChatIds.Add(row.ChatId);
            }
            else
            {
                stillUnresolved++;
            }
        }

        // With nothing healed there is nothing to write, so the full scanned count is reported as
        // remaining and no transaction is opened.
        if (healedMessageIds.Count == 0)
        {
            LogInfo("Re-audit: no rows healed (all {Count} still fail to decode)", unresolved.Count);
            return new IntegrityReAuditResult(unresolved.Count, 0, stillUnresolved, Array.Empty<string>());
        }

        // The cast is needed because BeginTransactionAsync returns a DbTransaction, and each
        // helper below assigns this SqliteTransaction to its own commands.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            await BackfillMessageContentAsync(connection, transaction, healedContentByMessageId, cancellationToken);
            await DeleteHealedIntegrityRowsAsync(connection, transaction, healedMessageIds, cancellationToken);
            await RecomputeChatIntegrityAsync(connection, transaction, affectedChatIds, cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            // Rethrows the original exception once the rollback has finished.
            throw;
        }

        LogInfo(
            "Re-audit: healed {Healed}/{Total} rows across {Chats} chat(s); {Remaining} still unresolved",
            healedMessageIds.Count, unresolved.Count, affectedChatIds.Count, stillUnresolved);

        return new IntegrityReAuditResult(
            ScannedCount: unresolved.Count,
            HealedCount: healedMessageIds.Count,
            RemainingUnresolvedCount: stillUnresolved,
            AffectedChatIds: affectedChatIds);
    }

    // === queries ===

    private readonly record struct UnresolvedRow(
        string MessageId,
        string ChatId,
        byte[] AttributedBody);

    /// <summary>
    /// Joins unresolved integrity rows to their message bodies and skips bodies that are null or
    /// zero-length, since there is nothing to decode. All rows are loaded into a list and the
    /// reader is disposed before any write command runs on the connection.
    /// </summary>
    private static async Task<List<UnresolvedRow>> ReadUnresolvedRowsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT mi.MessageId, mi.ChatId, m.AttributedBody
            FROM MessageIntegrity mi
            JOIN Messages m ON m.MessageId = mi.MessageId
            WHERE mi.Resolution = @Unresolved
              AND m.AttributedBody IS NOT NULL
              AND length(m.AttributedBody) > 0
            """;
        // This literal has to match the stored resolution text; the recompute query filters on the
        // same value.
        cmd.Parameters.AddWithValue("@Unresolved", "unresolved");

        var rows = new List<UnresolvedRow>();

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var messageId = reader.GetRequired<string>("MessageId");
            var chatId = reader.GetRequired<string>("ChatId");
            // The IS NOT NULL filter in the query means this value is not DBNull when the cast
            // runs.
            var body = (byte[])reader.GetValue(reader.GetOrdinal("AttributedBody"));
            rows.Add(new UnresolvedRow(messageId, chatId, body));
        }

        return rows;
    }

    /// <summary>
    /// One command is reused for every healed message, and only the parameter values change on each
    /// pass. Every row in the batch gets the same UpdatedAt, taken once in round-trip "O" format.
    /// </summary>
    private static async Task BackfillMessageContentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyDictionary<string, string> healedContentByMessageId,
        CancellationToken cancellationToken)
    {
        var nowIso = DateTime.UtcNow.ToString("O");

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            UPDATE Messages
            SET Content = @Content,
                UpdatedAt = @UpdatedAt
            WHERE MessageId = @MessageId
            """;

        var pContent = cmd.Parameters.Add("@Content", SqliteType.Text);
        var pUpdatedAt = cmd.Parameters.Add("@UpdatedAt", SqliteType.Text);
        var pMessageId = cmd.Parameters.Add("@MessageId", SqliteType.Text);

        pUpdatedAt.Value = nowIso;

        // An id that is absent from Messages updates zero rows and raises no error.
        foreach (var (messageId, content) in healedContentByMessageId)
        {
            pContent.Value = content;
            pMessageId.Value = messageId;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Deleting the integrity row is what stops a message from being counted as unresolved in the
    /// recompute that follows; an id with no row deletes nothing.
    /// </summary>
    private static async Task DeleteHealedIntegrityRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<string> healedMessageIds,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "DELETE FROM MessageIntegrity WHERE MessageId = @MessageId";

        var pMessageId = cmd.Parameters.Add("@MessageId", SqliteType.Text);

        foreach (var messageId in healedMessageIds)
        {
            pMessageId.Value = messageId;
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// For each affected chat, reads the stored snapshot counts together with live counts of
    /// unresolved and placeholder-only integrity rows, then writes the derived counts and status
    /// back. It runs after the delete in the same transaction, so the live counts already exclude
    /// the healed rows.
    /// </summary>
    private async Task RecomputeChatIntegrityAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyCollection<string> affectedChatIds,
        CancellationToken cancellationToken)
    {
        var nowIso = DateTime.UtcNow.ToString("O");

        // Two-step per chat: read current snapshot + recount unresolved remainder.
        await using var updateCmd = connection.CreateCommand();
        updateCmd.Transaction = transaction;
        updateCmd.CommandText = """
            UPDATE ChatIntegrity
            SET ResolvedCount = @ResolvedCount,
                UnresolvedCount = @UnresolvedCount,
                PlaceholderOnlyCount = @PlaceholderOnlyCount,
                IntegrityStatus = @IntegrityStatus,
                LastAuditedAt = @LastAuditedAt
            WHERE ChatId = @ChatId
            """;

        var pResolved = updateCmd.Parameters.Add("@ResolvedCount", SqliteType.Integer);
        var pUnresolved = updateCmd.Parameters.Add("@UnresolvedCount", SqliteType.Integer);
        var pPlaceholderOnly = updateCmd.Parameters.Add("@PlaceholderOnlyCount", SqliteType.Integer);
        var pStatus = updateCmd.Parameters.Add("@IntegrityStatus", SqliteType.Text);
        var pLastAudited = updateCmd.Parameters.Add("@LastAuditedAt", SqliteType.Text);
        var pChatId = updateCmd.Parameters.Add("@ChatId", SqliteType.Text);

        pLastAudited.Value = nowIso;

        foreach (var chatId in affectedChatIds)
        {
            // A new select command is built for each chat, while the single update command above
            // is reused with fresh values.
            await using var selectCmd = connection.CreateCommand();
            selectCmd.Transaction = transaction;
            selectCmd.CommandText = """
                SELECT IosSourceCount, ExtractedCount, FilteredReactionCount, FilteredReplyCount, BundleContentCount,
                       (SELECT COUNT(*) FROM MessageIntegrity WHERE ChatId = @ChatId AND Resolution = @Unresolved) AS UnresolvedNow,
                       (SELECT COUNT(*) FROM MessageIntegrity WHERE ChatId = @ChatId AND Resolution = @PlaceholderOnly) AS PlaceholderOnlyNow
                FROM ChatIntegrity
                WHERE ChatId = @ChatId
                """;
            selectCmd.Parameters.AddWithValue("@ChatId", chatId);
            selectCmd.Parameters.AddWithValue("@Unresolved", "unresolved");
            selectCmd.Parameters.AddWithValue("@PlaceholderOnly", "placeholder_only");

            await using var reader = await selectCmd.ExecuteReaderAsync(cancellationToken);
            // A chat with no ChatIntegrity row is logged and skipped; its messages still keep
            // their backfilled content.
            if (!await reader.ReadAsync(cancellationToken))
            {
                LogWarning("Re-audit: ChatIntegrity row missing for ChatId {ChatId} during recompute", chatId);
                continue;
            }

            var iosSourceCount = reader.GetRequired<long>("IosSourceCount");
            var extractedCount = reader.GetRequired<long>("ExtractedCount");
            var filteredReactionCount = reader.GetRequired<long>("FilteredReactionCount");
            var filteredReplyCount = reader.GetRequired<long>("FilteredReplyCount");
            var bundleContentCount = reader.GetRequired<long>("BundleContentCount");
            var unresolvedNow = reader.GetRequired<long>("UnresolvedNow");
            var placeholderOnlyNow = reader.GetRequired<long>("PlaceholderOnlyNow");

            // The reader is closed before the update runs on the same connection.
            await reader.CloseAsync();

            // Derived rather than stored. For example, 50 extracted minus 3 unresolved minus 2
            // placeholder-only gives 45 resolved.
            var resolvedCount = extractedCount - unresolvedNow - placeholderOnlyNow;
            if (resolvedCount < 0)
            {
                // Possible when ChatIntegrity snapshot drifted from Messages; clamp rather than crash.
                LogWarning(
                    "Re-audit: clamped negative ResolvedCount for ChatId {ChatId} (extracted={Extracted}, unresolved={Unresolved}, placeholderOnly={PlaceholderOnly})",
                    chatId, extractedCount, unresolvedNow, placeholderOnlyNow);
                resolvedCount = 0;
            }

            // Every source message must be accounted for as extracted or as a filtered reaction or
            // reply. For example, 100 source messages reconcile with 90 extracted, 6 reactions and
            // 4 replies, but 99 would fail whatever the unresolved count is.
            var reconciles = iosSourceCount == extractedCount + filteredReactionCount + filteredReplyCount;
            // Status is chosen from reconciliation, the unresolved count and the bundle-content
            // count; placeholder-only rows never change it. A chat with nothing unresolved left
            // passes, or gets WarningWithIgnored while it still holds bundle-content messages.
            var status = !reconciles
                ? IntegrityStatus.FailedReconciliation
                : unresolvedNow > 0
                    ? IntegrityStatus.Warning
                    : bundleContentCount > 0
                        ? IntegrityStatus.WarningWithIgnored
                        : IntegrityStatus.Passed;

            pResolved.Value = resolvedCount;
            pUnresolved.Value = unresolvedNow;
            pPlaceholderOnly.Value = placeholderOnlyNow;
            // The enum is stored as its database text form.
            pStatus.Value = IntegrityStatusValues.ToDbValue(status);
            pChatId.Value = chatId;

            await updateCmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
