using Microsoft.Data.Sqlite;
using WeltaVio.Core.Data;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Keeps Messages_fts (FTS5) in step with Messages: rows of messages that were deleted, turned into
/// reactions, removed, or whose text changed are dropped, then every indexable message that has no
/// row is added (the repair statement keys each row by the message's rowid).
/// </summary>
public sealed class FtsIndexer(ILogger<FtsIndexer> logger) : ComponentBase(logger, "FTS Indexer"), IFtsIndexer
{
    /// <summary>Rows that no longer match a live, indexable message with the same text.</summary>
    private const string DropStaleRowsSql = """
        DELETE FROM Messages_fts WHERE rowid IN (
            SELECT f.rowid FROM Messages_fts f
            LEFT JOIN Messages m ON m.rowid = f.rowid AND m.MessageId = f.MessageId
            WHERE m.rowid IS NULL OR m.IsDeleted = 1 OR m.MessageType = 2 OR f.Content IS NOT m.Content);
        """;

    public async Task<int> UpdateIndexAsync(SqliteConnection connection, Device device = null!, CancellationToken cancellationToken = default)
    {
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var dropped = await ExecuteAsync(connection, transaction, DropStaleRowsSql, cancellationToken);
        var added = await ExecuteAsync(connection, transaction, MessageDatabaseConstants.RepairFtsIndexSql, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        LogInfo(device ?? Device.Empty, "FTS index updated: {Added} rows added, {Dropped} stale rows dropped", added, dropped);
        return added;
    }

    public async Task<int> RebuildIndexAsync(SqliteConnection connection, Device device = null!, CancellationToken cancellationToken = default)
    {
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await ExecuteAsync(connection, transaction, "DELETE FROM Messages_fts;", cancellationToken);
        var added = await ExecuteAsync(connection, transaction, MessageDatabaseConstants.RepairFtsIndexSql, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        LogInfo(device ?? Device.Empty, "FTS index rebuilt with {Added} rows", added);
        return added;
    }

    public async Task OptimizeIndexAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(connection, null, "INSERT INTO Messages_fts(Messages_fts) VALUES('optimize');", cancellationToken);
    }

    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
