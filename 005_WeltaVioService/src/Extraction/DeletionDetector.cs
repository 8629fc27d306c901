using Microsoft.Data.Sqlite;
using WeltaVio.Core.Constants;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Compares the device database with the backup's sms.db: a live message whose iOS guid is no
/// longer in the backup was deleted on the phone, so it is marked deleted (IsDeleted, DeletedAt)
/// and audited; a live message whose latest audit entry is a deletion has come back and is audited
/// as restored. The device database is the current scope's device (IDeviceContextAccessor).
/// </summary>
public sealed class DeletionDetector(
    IDeviceContextAccessor contextAccessor,
    IDeletionAuditRepository auditRepository,
    ILogger<DeletionDetector> logger) : ComponentBase(logger, "Deletions"), IDeletionDetector
{
    public async Task<DeletionReport> DetectDeletionsAsync(string backupPath, CancellationToken cancellationToken)
    {
        var device = contextAccessor.Current?.Device
            ?? throw new InvalidOperationException("No device context: deletion detection needs the device database.");
        var smsDbPath = Path.Combine(backupPath, IOSBackupFileIds.ChatStorage[..2], IOSBackupFileIds.ChatStorage);
        if (!File.Exists(smsDbPath))
        {
            throw new FileNotFoundException("The backup holds no sms.db.", smsDbPath);
        }

        var backupGuids = new HashSet<string>(StringComparer.Ordinal);
        await using (var sms = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = smsDbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
        {
            await sms.OpenAsync(cancellationToken);
            await using var command = sms.CreateCommand();
            command.CommandText = "SELECT guid FROM message WHERE guid IS NOT NULL";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                backupGuids.Add(reader.GetString(0));
            }
        }

        var deleted = new List<(string MessageId, string Guid)>();
        var restored = new List<(string MessageId, string Guid)>();
        int live = 0;
        await using var db = new SqliteConnection($"Data Source={device.DatabasePath};Mode=ReadWrite;Pooling=False");
        await db.OpenAsync(cancellationToken);
        await using (var command = db.CreateCommand())
        {
            command.CommandText = """
                SELECT m.MessageId, m.IosGuid,
                       (SELECT a.Operation FROM deletion_audit a WHERE a.MessageId = m.MessageId
                        ORDER BY a.DetectedAt DESC LIMIT 1) AS LastOperation
                FROM Messages m
                WHERE m.IsDeleted = 0 AND m.IosGuid IS NOT NULL
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                live++;
                var row = (reader.GetString(0), reader.GetString(1));
                if (!backupGuids.Contains(row.Item2))
                {
                    deleted.Add(row);
                }
                else if (!reader.IsDBNull(2) && reader.GetString(2) == "deleted")
                {
                    restored.Add(row);
                }
            }
        }

        if (deleted.Count > 0)
        {
            await using var transaction = (SqliteTransaction)await db.BeginTransactionAsync(cancellationToken);
            await using var update = db.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE Messages SET IsDeleted = 1, DeletedAt = @Now, UpdatedAt = @Now WHERE MessageId = @MessageId";
            update.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("O"));
            var idParameter = update.Parameters.Add("@MessageId", SqliteType.Text);
            foreach (var (messageId, _) in deleted)
            {
                idParameter.Value = messageId;
                await update.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        await db.CloseAsync();
        foreach (var (messageId, _) in deleted)
        {
            await auditRepository.RecordDeletionAsync(device.Udid, messageId, device.Udid);
        }

        foreach (var (messageId, _) in restored)
        {
            await auditRepository.RecordRestorationAsync(device.Udid, messageId, device.Udid);
        }

        LogInfo(device, "Deletion detection: {Deleted} deleted, {Restored} restored of {Live} live messages", deleted.Count, restored.Count, live);
        return new DeletionReport
        {
            DeletedCount = deleted.Count,
            RestoredCount = restored.Count,
            DeletedGuids = deleted.Select(d => d.Guid).ToList(),
            RestoredGuids = restored.Select(r => r.Guid).ToList(),
            TotalProcessed = live,
        };
    }
}
