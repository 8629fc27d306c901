using Microsoft.Data.Sqlite;
using WeltaVio.Core.Data;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Checks an extracted device database: SQLite integrity, foreign keys, and that chats and messages
/// present in the copied iOS tables made it into Chats and Messages. Counts are not compared for
/// equality (reactions and deleted rows make them differ by design, see the validation SQL); only
/// an empty side where the source has rows is an error. The counts are reported either way.
/// </summary>
public sealed class ExtractionValidator(ILogger<ExtractionValidator> logger) : ComponentBase(logger, "Validator"), IExtractionValidator
{
    public async Task<ExtractionValidationResult> ValidateExtractionAsync(Device device, SqliteConnection WeltaVioDb, CancellationToken cancellationToken)
    {
        var result = new ExtractionValidationResult();

        var integrity = await ScalarTextAsync(WeltaVioDb, "PRAGMA quick_check;", cancellationToken);
        if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
        {
            result.Errors.Add($"Database integrity check failed: {integrity}");
        }

        await using (var fkCheck = WeltaVioDb.CreateCommand())
        {
            fkCheck.CommandText = "PRAGMA foreign_key_check;";
            var violations = new Dictionary<string, int>(StringComparer.Ordinal);
            await using var reader = await fkCheck.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var key = $"{reader.GetString(0)} → {reader.GetString(2)}";
                violations[key] = violations.GetValueOrDefault(key) + 1;
            }

            foreach (var (tables, count) in violations)
            {
                result.Errors.Add($"Foreign key violations: {count} row(s) in {tables}");
            }
        }

        if (await HasTableAsync(WeltaVioDb, "ios_message", cancellationToken))
        {
            (result.IosChatsCount, result.ExtractedChatsCount) = await CountsAsync(WeltaVioDb, MessageDatabaseConstants.ValidateChatCountSql, cancellationToken);
            (result.IosMessagesCount, result.ExtractedMessagesCount) = await CountsAsync(WeltaVioDb, MessageDatabaseConstants.ValidateMessageCountSql, cancellationToken);
            (result.IosContactsCount, result.ExtractedContactsCount) = await CountsAsync(WeltaVioDb, MessageDatabaseConstants.ValidateContactCountSql, cancellationToken);
            if (result.IosChatsCount > 0 && result.ExtractedChatsCount == 0)
            {
                result.Errors.Add($"No chats were extracted from {result.IosChatsCount} source chats");
            }

            if (result.IosMessagesCount > 0 && result.ExtractedMessagesCount == 0)
            {
                result.Errors.Add($"No messages were extracted from {result.IosMessagesCount} source messages");
            }
        }
        else
        {
            LogInfo(device, "Copied iOS tables are gone; source counts not compared");
        }

        result.IsValid = result.Errors.Count == 0;
        LogInfo(device, "Validation {Outcome}: chats {IosChats}/{Chats}, messages {IosMessages}/{Messages}, contacts {IosContacts}/{Contacts}",
            result.IsValid ? "passed" : "failed", result.IosChatsCount, result.ExtractedChatsCount,
            result.IosMessagesCount, result.ExtractedMessagesCount, result.IosContactsCount, result.ExtractedContactsCount);
        return result;
    }

    private static async Task<(int Source, int Extracted)> CountsAsync(SqliteConnection db, string sql, CancellationToken cancellationToken)
    {
        await using var command = db.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? (Convert.ToInt32(reader["SourceCount"]), Convert.ToInt32(reader["ExtractedCount"]))
            : (0, 0);
    }

    private static async Task<bool> HasTableAsync(SqliteConnection db, string table, CancellationToken cancellationToken)
    {
        await using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name";
        command.Parameters.AddWithValue("@Name", table);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    private static async Task<string?> ScalarTextAsync(SqliteConnection db, string sql, CancellationToken cancellationToken)
    {
        await using var command = db.CreateCommand();
        command.CommandText = sql;
        return (await command.ExecuteScalarAsync(cancellationToken))?.ToString();
    }
}
