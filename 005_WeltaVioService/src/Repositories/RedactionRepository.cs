using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Data;
using WeltaVio.Service.Extensions;
using static WeltaVio.Service.Data.RedactionDatabaseConstants;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Redaction views, rules, marks and export snapshots in the device's redactions.db
/// (<see cref="RedactionDatabase"/>), through the statements in <see cref="RedactionDatabaseConstants"/>.
/// Auto-redact strings, with the chats they were applied to or dismissed for, belong to no device
/// (they work before any extraction, and their routes carry no device): they live in the service's
/// own redactions.db, <c>WeltaVioPaths.DataFile("redactions.db")</c>, which the service clears at
/// every start. A lookup by id returns null when no row has that id.
/// </summary>
public sealed class RedactionRepository(RedactionDatabase database, ILogger<RedactionRepository> logger) : IRedactionRepository, IDisposable
{
    private readonly Lazy<RedactionDatabase> _autoRedactDatabase = new(() => new RedactionDatabase(WeltaVioPaths.DataFile("redactions.db")));

    private SqliteConnection Connection => database.Connection;

    private SqliteConnection AutoRedactConnection => _autoRedactDatabase.Value.Connection;

    public void Dispose()
    {
        if (_autoRedactDatabase.IsValueCreated)
        {
            _autoRedactDatabase.Value.Dispose();
        }
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default) => database.InitializeAsync(cancellationToken);

    // ---- views ----

    public async Task<RedactionViewRow> GetViewByIdAsync(string viewId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectViewByIdSql, ReadView, cancellationToken, ("@ViewId", viewId))).FirstOrDefault()!;

    public Task<IReadOnlyList<RedactionViewRow>> ListViewsAsync(string chatId, bool includeArchived, CancellationToken cancellationToken = default)
        => QueryAsync(SelectViewsByChatSql, ReadView, cancellationToken, ("@ChatId", chatId), ("@IncludeArchived", Flag(includeArchived)));

    public async Task<RedactionViewRow> GetDefaultViewAsync(string chatId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectDefaultViewSql, ReadView, cancellationToken, ("@ChatId", chatId))).FirstOrDefault()!;

    public Task InsertViewAsync(RedactionViewRow view, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertViewSql, cancellationToken,
            ("@ViewId", view.ViewId), ("@ChatId", view.ChatId), ("@Name", view.Name), ("@DerivedFromViewId", view.DerivedFromViewId),
            ("@LastExportedAt", Date(view.LastExportedAt)), ("@LastExportedBatesRange", view.LastExportedBatesRange),
            ("@LastActiveAt", Date(view.LastActiveAt)), ("@Archived", Flag(view.Archived)),
            ("@CreatedAt", Date(view.CreatedAt)), ("@UpdatedAt", Date(view.UpdatedAt)));

    public Task UpdateViewNameAsync(string viewId, string name, CancellationToken cancellationToken = default)
        => ExecuteAsync(UpdateViewNameSql, cancellationToken, ("@ViewId", viewId), ("@Name", name), ("@UpdatedAt", Now()));

    public Task UpdateViewArchivedAsync(string viewId, bool archived, CancellationToken cancellationToken = default)
        => ExecuteAsync(UpdateViewArchivedSql, cancellationToken, ("@ViewId", viewId), ("@Archived", Flag(archived)), ("@UpdatedAt", Now()));

    public Task UpdateViewLastExportedAsync(string viewId, DateTime exportedAt, string? batesRange, CancellationToken cancellationToken = default)
        => ExecuteAsync(UpdateViewLastExportedSql, cancellationToken, ("@ViewId", viewId), ("@LastExportedAt", Date(exportedAt)),
            ("@LastExportedBatesRange", batesRange), ("@UpdatedAt", Now()));

    public Task UpdateViewLastActiveAsync(string viewId, DateTime lastActiveAt, CancellationToken cancellationToken = default)
        => ExecuteAsync(UpdateViewLastActiveSql, cancellationToken, ("@ViewId", viewId), ("@LastActiveAt", Date(lastActiveAt)));

    public async Task<RedactionViewRow?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectMostRecentlyUsedViewSql, ReadView, cancellationToken, ("@ChatId", chatId))).FirstOrDefault();

    public Task DeleteViewAsync(string viewId, CancellationToken cancellationToken = default)
        => ExecuteAsync(DeleteViewSql, cancellationToken, ("@ViewId", viewId));

    /// <summary>Deletes the view with its rules, rule exceptions, marks and snapshots in one transaction.</summary>
    public Task DeleteViewWithCascadeAsync(string viewId, CancellationToken cancellationToken = default)
        => InTransactionAsync(async () =>
        {
            foreach (var sql in new[] { DeleteRuleExceptionsByViewSql, DeleteRulesByViewSql, DeleteManualSpansByViewSql,
                         DeleteWholeMessagesByViewSql, DeleteSnapshotsByViewSql, DeleteViewSql })
            {
                await ExecuteAsync(sql, cancellationToken, ("@ViewId", viewId));
            }
        }, cancellationToken);

    // ---- rules and exceptions ----

    public async Task<RedactionRuleRow> GetRuleByIdAsync(string ruleId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectRuleByIdSql, ReadRule, cancellationToken, ("@RuleId", ruleId))).FirstOrDefault()!;

    public Task<IReadOnlyList<RedactionRuleRow>> ListRulesAsync(string viewId, CancellationToken cancellationToken = default)
        => QueryAsync(SelectRulesByViewSql, ReadRule, cancellationToken, ("@ViewId", viewId));

    public Task InsertRuleAsync(RedactionRuleRow rule, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertRuleSql, cancellationToken, ("@RuleId", rule.RuleId), ("@ViewId", rule.ViewId), ("@Pattern", rule.Pattern),
            ("@WholeWord", Flag(rule.WholeWord)), ("@CaseInsensitive", Flag(rule.CaseInsensitive)), ("@Enabled", Flag(rule.Enabled)),
            ("@CreatedAt", Date(rule.CreatedAt)), ("@UpdatedAt", Date(rule.UpdatedAt)));

    public Task UpdateRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default)
        => ExecuteAsync(UpdateRuleEnabledSql, cancellationToken, ("@RuleId", ruleId), ("@Enabled", Flag(enabled)), ("@UpdatedAt", Now()));

    /// <summary>Exceptions reference the rule without a cascade, so they go first, in the same transaction.</summary>
    public Task DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default)
        => InTransactionAsync(async () =>
        {
            await ExecuteAsync("DELETE FROM redaction_rule_exceptions WHERE rule_id = @RuleId", cancellationToken, ("@RuleId", ruleId));
            await ExecuteAsync(DeleteRuleSql, cancellationToken, ("@RuleId", ruleId));
        }, cancellationToken);

    public Task InsertRuleExceptionAsync(RedactionRuleExceptionRow exception, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertRuleExceptionSql, cancellationToken, ("@ExceptionId", exception.ExceptionId), ("@RuleId", exception.RuleId),
            ("@MessageId", exception.MessageId), ("@SpanStart", exception.SpanStart), ("@SpanEnd", exception.SpanEnd));

    public Task<IReadOnlyList<RedactionRuleExceptionRow>> ListRuleExceptionsAsync(string ruleId, CancellationToken cancellationToken = default)
        => QueryAsync(SelectRuleExceptionsSql, ReadRuleException, cancellationToken, ("@RuleId", ruleId));

    public async Task<RedactionRuleExceptionRow> GetRuleExceptionByIdAsync(string exceptionId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectRuleExceptionByIdSql, ReadRuleException, cancellationToken, ("@ExceptionId", exceptionId))).FirstOrDefault()!;

    public Task DeleteRuleExceptionAsync(string exceptionId, CancellationToken cancellationToken = default)
        => ExecuteAsync(DeleteRuleExceptionSql, cancellationToken, ("@ExceptionId", exceptionId));

    // ---- manual spans and whole-message marks ----

    public Task InsertManualSpanAsync(RedactionManualSpanRow span, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertManualSpanSql, cancellationToken, ("@SpanId", span.SpanId), ("@ViewId", span.ViewId),
            ("@MessageId", span.MessageId), ("@SpanStart", span.SpanStart), ("@SpanEnd", span.SpanEnd), ("@CreatedAt", Date(span.CreatedAt)));

    public async Task<IReadOnlyList<RedactionManualSpanRow>> ListManualSpansAsync(string viewId, IReadOnlyCollection<string> messageIds,
        CancellationToken cancellationToken = default)
    {
        var wanted = messageIds.ToHashSet(StringComparer.Ordinal);
        var all = await ListAllManualSpansForViewAsync(viewId, cancellationToken);
        return all.Where(s => wanted.Contains(s.MessageId)).ToList();
    }

    public async Task<RedactionManualSpanRow> GetManualSpanByIdAsync(string spanId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectManualSpanByIdSql, ReadManualSpan, cancellationToken, ("@SpanId", spanId))).FirstOrDefault()!;

    public Task<IReadOnlyList<RedactionManualSpanRow>> ListAllManualSpansForViewAsync(string viewId, CancellationToken cancellationToken = default)
        => QueryAsync(SelectAllManualSpansForViewSql, ReadManualSpan, cancellationToken, ("@ViewId", viewId));

    public Task DeleteManualSpanAsync(string spanId, CancellationToken cancellationToken = default)
        => ExecuteAsync(DeleteManualSpanSql, cancellationToken, ("@SpanId", spanId));

    public Task InsertWholeMessageAsync(RedactionWholeMessageRow whole, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertWholeMessageSql, cancellationToken, ("@WholeId", whole.WholeId), ("@ViewId", whole.ViewId),
            ("@MessageId", whole.MessageId), ("@CreatedAt", Date(whole.CreatedAt)));

    public async Task<IReadOnlyList<RedactionWholeMessageRow>> ListWholeMessagesAsync(string viewId, IReadOnlyCollection<string> messageIds,
        CancellationToken cancellationToken = default)
    {
        var wanted = messageIds.ToHashSet(StringComparer.Ordinal);
        var all = await ListAllWholeMessagesForViewAsync(viewId, cancellationToken);
        return all.Where(w => wanted.Contains(w.MessageId)).ToList();
    }

    public async Task<RedactionWholeMessageRow> GetWholeMessageByIdAsync(string wholeId, CancellationToken cancellationToken = default)
        => (await QueryAsync(SelectWholeMessageByIdSql, ReadWholeMessage, cancellationToken, ("@WholeId", wholeId))).FirstOrDefault()!;

    public Task<IReadOnlyList<RedactionWholeMessageRow>> ListAllWholeMessagesForViewAsync(string viewId, CancellationToken cancellationToken = default)
        => QueryAsync(SelectAllWholeMessagesForViewSql, ReadWholeMessage, cancellationToken, ("@ViewId", viewId));

    public Task DeleteWholeMessageAsync(string wholeId, CancellationToken cancellationToken = default)
        => ExecuteAsync(DeleteWholeMessageSql, cancellationToken, ("@WholeId", wholeId));

    // ---- export snapshots ----

    public Task InsertExportSnapshotAsync(RedactionExportSnapshotRow snapshot, CancellationToken cancellationToken = default)
        => ExecuteAsync(InsertExportSnapshotSql, cancellationToken, ("@SnapshotId", snapshot.SnapshotId), ("@ViewId", snapshot.ViewId),
            ("@ExportId", snapshot.ExportId), ("@BatesRange", snapshot.BatesRange), ("@SnapshotJson", snapshot.SnapshotJson),
            ("@PdfSha256", snapshot.PdfSha256), ("@CreatedAt", Date(snapshot.CreatedAt)));

    public Task<IReadOnlyList<RedactionExportSnapshotRow>> ListSnapshotsAsync(string viewId, CancellationToken cancellationToken = default)
        => QueryAsync(SelectSnapshotsByViewSql, r => new RedactionExportSnapshotRow(
            r.GetRequired<string>("SnapshotId"), r.GetRequired<string>("ViewId"), r.GetRequired<string>("ExportId"),
            r.Get<string>("BatesRange")!, r.GetRequired<string>("SnapshotJson"), r.Get<string>("PdfSha256")!,
            r.GetRequired<DateTime>("CreatedAt")), cancellationToken, ("@ViewId", viewId));

    public Task InsertExportSnapshotAndUpdateViewAsync(RedactionExportSnapshotRow snapshot, DateTime exportedAt, string? batesRange,
        CancellationToken cancellationToken = default)
        => InTransactionAsync(async () =>
        {
            await InsertExportSnapshotAsync(snapshot, cancellationToken);
            await UpdateViewLastExportedAsync(snapshot.ViewId, exportedAt, batesRange, cancellationToken);
        }, cancellationToken);

    public Task DeleteExportSnapshotAsync(string snapshotId, CancellationToken cancellationToken = default)
        => ExecuteAsync(DeleteExportSnapshotSql, cancellationToken, ("@SnapshotId", snapshotId));

    // ---- auto-redact strings, applications and dismissals ----

    public Task<IReadOnlyList<AutoRedactStringRow>> ListAutoRedactsAsync(CancellationToken cancellationToken = default)
        => QueryAsync(AutoRedactConnection, SelectAutoRedactsSql, r => new AutoRedactStringRow(
            r.GetRequired<string>("StringId"), (byte[])r["EncryptedPattern"], r.GetRequired<bool>("WholeWord"),
            r.GetRequired<bool>("CaseInsensitive"), r.GetRequired<DateTime>("CreatedAt")), cancellationToken);

    public Task InsertAutoRedactAsync(AutoRedactStringRow row, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, InsertAutoRedactSql, cancellationToken, ("@StringId", row.StringId), ("@EncryptedPattern", row.EncryptedPattern),
            ("@WholeWord", Flag(row.WholeWord)), ("@CaseInsensitive", Flag(row.CaseInsensitive)), ("@CreatedAt", Date(row.CreatedAt)));

    public Task UpdateAutoRedactAsync(AutoRedactStringRow row, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, UpdateAutoRedactSql, cancellationToken, ("@StringId", row.StringId), ("@EncryptedPattern", row.EncryptedPattern),
            ("@WholeWord", Flag(row.WholeWord)), ("@CaseInsensitive", Flag(row.CaseInsensitive)));

    public Task DeleteAutoRedactAsync(string stringId, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, DeleteAutoRedactSql, cancellationToken, ("@StringId", stringId));

    public Task DeleteAllAutoRedactsAsync(CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, DeleteAllAutoRedactsSql, cancellationToken);

    public Task InsertAutoRedactAppliedAsync(string chatId, string stringId, DateTime appliedAt, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, InsertAutoRedactAppliedSql, cancellationToken, ("@ChatId", chatId), ("@StringId", stringId), ("@AppliedAt", Date(appliedAt)));

    public Task<IReadOnlyList<AutoRedactAppliedRecord>> ListAutoRedactAppliedForChatAsync(string chatId, CancellationToken cancellationToken = default)
        => QueryAsync(AutoRedactConnection, SelectAutoRedactAppliedForChatSql, r => new AutoRedactAppliedRecord(
            r.GetRequired<string>("ChatId"), r.GetRequired<string>("StringId"), r.GetRequired<DateTime>("AppliedAt")),
            cancellationToken, ("@ChatId", chatId));

    public Task DeleteAutoRedactAppliedAsync(string chatId, string stringId, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, DeleteAutoRedactAppliedSql, cancellationToken, ("@ChatId", chatId), ("@StringId", stringId));

    public Task InsertChatDismissalAsync(string chatId, string stringId, DateTime dismissedAt, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, InsertAutoRedactDismissalSql, cancellationToken, ("@ChatId", chatId), ("@StringId", stringId), ("@DismissedAt", Date(dismissedAt)));

    public Task<IReadOnlyList<AutoRedactDismissalRecord>> ListAutoRedactDismissalsForChatAsync(string chatId, CancellationToken cancellationToken = default)
        => QueryAsync(AutoRedactConnection, SelectAutoRedactDismissalsForChatSql, r => new AutoRedactDismissalRecord(
            r.GetRequired<string>("ChatId"), r.GetRequired<string>("StringId"), r.GetRequired<DateTime>("DismissedAt")),
            cancellationToken, ("@ChatId", chatId));

    public async Task<IReadOnlySet<string>> ListDismissedStringIdsForChatAsync(string chatId, CancellationToken cancellationToken = default)
        => (await ListAutoRedactDismissalsForChatAsync(chatId, cancellationToken)).Select(d => d.StringId).ToHashSet(StringComparer.Ordinal);

    public Task DeleteChatDismissalAsync(string chatId, string stringId, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, DeleteAutoRedactDismissalSql, cancellationToken, ("@ChatId", chatId), ("@StringId", stringId));

    public Task<int> DeleteDismissalsByStringIdAsync(string stringId, CancellationToken cancellationToken = default)
        => ExecuteAsync(AutoRedactConnection, "DELETE FROM redaction_auto_redact_dismissals WHERE string_id = @StringId", cancellationToken, ("@StringId", stringId));

    // ---- plumbing ----

    private static RedactionViewRow ReadView(SqliteDataReader r) => new(
        r.GetRequired<string>("ViewId"), r.GetRequired<string>("ChatId"), r.Get<string>("Name")!, r.Get<string>("DerivedFromViewId"),
        r.Get<DateTime?>("LastExportedAt"), r.Get<string>("LastExportedBatesRange"), r.Get<DateTime?>("LastActiveAt"),
        r.GetRequired<bool>("Archived"), r.GetRequired<DateTime>("CreatedAt"), r.GetRequired<DateTime>("UpdatedAt"));

    private static RedactionRuleRow ReadRule(SqliteDataReader r) => new(
        r.GetRequired<string>("RuleId"), r.GetRequired<string>("ViewId"), r.GetRequired<string>("Pattern"),
        r.GetRequired<bool>("WholeWord"), r.GetRequired<bool>("CaseInsensitive"), r.GetRequired<bool>("Enabled"),
        r.GetRequired<DateTime>("CreatedAt"), r.GetRequired<DateTime>("UpdatedAt"));

    private static RedactionRuleExceptionRow ReadRuleException(SqliteDataReader r) => new(
        r.GetRequired<string>("ExceptionId"), r.GetRequired<string>("RuleId"), r.GetRequired<string>("MessageId"),
        r.GetRequired<int>("SpanStart"), r.GetRequired<int>("SpanEnd"));

    private static RedactionManualSpanRow ReadManualSpan(SqliteDataReader r) => new(
        r.GetRequired<string>("SpanId"), r.GetRequired<string>("ViewId"), r.GetRequired<string>("MessageId"),
        r.GetRequired<int>("SpanStart"), r.GetRequired<int>("SpanEnd"), r.GetRequired<DateTime>("CreatedAt"));

    private static RedactionWholeMessageRow ReadWholeMessage(SqliteDataReader r) => new(
        r.GetRequired<string>("WholeId"), r.GetRequired<string>("ViewId"), r.GetRequired<string>("MessageId"),
        r.GetRequired<DateTime>("CreatedAt"));

    private static int Flag(bool value) => value ? BooleanTrue : BooleanFalse;

    private static string? Date(DateTime? value) => value?.ToString(DateTimeFormat);

    private static string Now() => DateTime.UtcNow.ToString(DateTimeFormat);

    private SqliteTransaction? _transaction;

    private async Task InTransactionAsync(Func<Task> work, CancellationToken cancellationToken)
    {
        await using var transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(cancellationToken);
        _transaction = transaction;
        try
        {
            await work();
            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Redaction database transaction rolled back");
            throw;
        }
        finally
        {
            _transaction = null;
        }
    }

    private SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction?.Connection == connection ? _transaction : null;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
        => ExecuteAsync(Connection, sql, cancellationToken, parameters);

    private async Task<int> ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private Task<IReadOnlyList<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
        => QueryAsync(Connection, sql, map, cancellationToken, parameters);

    private async Task<IReadOnlyList<T>> QueryAsync<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> map,
        CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(map(reader));
        }

        return rows;
    }
}
