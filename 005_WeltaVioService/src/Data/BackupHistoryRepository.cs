using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Data;

/// <summary>
/// Backup history per device in the Backups table of the device's database, newest first, kept to
/// the caller's cap (oldest rows go first).
/// </summary>
public sealed class BackupHistoryRepository(IDevicePathResolver pathResolver, ILogger<BackupHistoryRepository> logger) : IBackupHistoryRepository
{
    private const string Columns = """
        BackupId, DeviceUdid, Medium, StartTime, EndTime, Success, BackupType, ErrorMessage, BackupPath,
        BackupSizeBytes, FilesBackedUp, WasStorageOptimized, UnoptimizedSizeBytes, ActualSizeBytes,
        MidBackupBytesSaved, MidBackupFilesStubbed, SweepBytesSaved, SweepFilesStubbed, HighWaterMarkBytes,
        ExtractionDbSizeBytes, RestingFootprintBytes, MessageCount, AttachmentCount, PreparingDurationSeconds,
        BackupThroughputBytesPerSec, BytesReceived, WireBytesReceived, WireBytesWritten, WireFilesReceived,
        DomainBreakdownJson, CreatedAtUtc
        """;

    private const string NewestFirst = "ORDER BY StartTime DESC, CreatedAtUtc DESC";

    public async Task AddAsync(BackupHistoryEntry entry, int maxEntries, CancellationToken cancellationToken = default)
    {
        var udid = entry.Device?.Udid ?? throw new ArgumentException("The entry has no device.", nameof(entry));
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await UpsertAsync(connection, transaction, udid, entry, "INSERT OR REPLACE", cancellationToken);
        await TrimAsync(connection, transaction, udid, maxEntries, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<BackupHistoryEntry>> GetByUdidAsync(string udid, int maxEntries, CancellationToken cancellationToken = default)
    {
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        return await QueryAsync(connection, $"SELECT {Columns} FROM Backups WHERE DeviceUdid = @Udid {NewestFirst} LIMIT @Max",
            cancellationToken, ("@Udid", udid), ("@Max", maxEntries));
    }

    public async Task<BackupHistoryEntry?> GetMostRecentSuccessfulAsync(string udid, CancellationToken cancellationToken = default)
    {
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        var rows = await QueryAsync(connection, $"SELECT {Columns} FROM Backups WHERE DeviceUdid = @Udid AND Success = 1 {NewestFirst} LIMIT 1",
            cancellationToken, ("@Udid", udid));
        return rows.Count > 0 ? rows[0] : null;
    }

    public async Task UpdateMostRecentAsync(string udid, Action<BackupHistoryEntry> updater, CancellationToken cancellationToken = default)
    {
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        var rows = await QueryAsync(connection, $"SELECT {Columns} FROM Backups WHERE DeviceUdid = @Udid {NewestFirst} LIMIT 1",
            cancellationToken, ("@Udid", udid));
        if (rows.Count == 0)
        {
            logger.LogDebug("No backup history to update for {Udid}", udid);
            return;
        }

        var entry = rows[0];
        var originalId = entry.BackupId;
        updater(entry);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        if (!string.Equals(originalId, entry.BackupId, StringComparison.Ordinal))
        {
            await ExecuteAsync(connection, transaction, "DELETE FROM Backups WHERE BackupId = @Id", cancellationToken, ("@Id", originalId));
        }

        await UpsertAsync(connection, transaction, udid, entry, "INSERT OR REPLACE", cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task UpdateEntriesAsync(string udid, IReadOnlyList<BackupHistoryEntry> entries, CancellationToken cancellationToken = default)
    {
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        foreach (var entry in entries)
        {
            await UpsertAsync(connection, transaction, udid, entry, "INSERT OR REPLACE", cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>Rows whose BackupId is already stored are skipped; returns how many were added.</summary>
    public async Task<int> ImportAsync(string udid, IReadOnlyList<BackupHistoryEntry> entries, int maxEntries, CancellationToken cancellationToken = default)
    {
        await using var connection = await BackupStatsDatabase.OpenAsync(pathResolver, udid, cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        int imported = 0;
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.BackupId))
            {
                entry.BackupId = Guid.NewGuid().ToString();
            }

            imported += await UpsertAsync(connection, transaction, udid, entry, "INSERT OR IGNORE", cancellationToken);
        }

        await TrimAsync(connection, transaction, udid, maxEntries, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return imported;
    }

    private static Task<int> UpsertAsync(SqliteConnection connection, SqliteTransaction transaction, string udid, BackupHistoryEntry e,
        string verb, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(e.BackupId))
        {
            e.BackupId = Guid.NewGuid().ToString();
        }

        return ExecuteAsync(connection, transaction, $"""
            {verb} INTO Backups ({Columns}) VALUES (
                @BackupId, @DeviceUdid, @Medium, @StartTime, @EndTime, @Success, @BackupType, @ErrorMessage, @BackupPath,
                @BackupSizeBytes, @FilesBackedUp, @WasStorageOptimized, @UnoptimizedSizeBytes, @ActualSizeBytes,
                @MidBackupBytesSaved, @MidBackupFilesStubbed, @SweepBytesSaved, @SweepFilesStubbed, @HighWaterMarkBytes,
                @ExtractionDbSizeBytes, @RestingFootprintBytes, @MessageCount, @AttachmentCount, @PreparingDurationSeconds,
                @BackupThroughputBytesPerSec, @BytesReceived, @WireBytesReceived, @WireBytesWritten, @WireFilesReceived,
                @DomainBreakdownJson, @CreatedAtUtc)
            """, cancellationToken,
            ("@BackupId", e.BackupId), ("@DeviceUdid", udid), ("@Medium", (int)e.Medium), ("@StartTime", BackupStatsDatabase.Date(e.StartTime)),
            ("@EndTime", BackupStatsDatabase.Date(e.EndTime)), ("@Success", e.Success ? 1 : 0), ("@BackupType", (int)e.Type),
            ("@ErrorMessage", e.ErrorMessage), ("@BackupPath", e.BackupPath), ("@BackupSizeBytes", e.BackupSizeBytes),
            ("@FilesBackedUp", e.FilesBackedUp), ("@WasStorageOptimized", e.WasStorageOptimized ? 1 : 0),
            ("@UnoptimizedSizeBytes", e.UnoptimizedSizeBytes), ("@ActualSizeBytes", e.ActualSizeBytes),
            ("@MidBackupBytesSaved", e.MidBackupBytesSaved), ("@MidBackupFilesStubbed", e.MidBackupFilesStubbed),
            ("@SweepBytesSaved", e.SweepBytesSaved), ("@SweepFilesStubbed", e.SweepFilesStubbed), ("@HighWaterMarkBytes", e.HighWaterMarkBytes),
            ("@ExtractionDbSizeBytes", e.ExtractionDbSizeBytes), ("@RestingFootprintBytes", e.RestingFootprintBytes),
            ("@MessageCount", e.MessageCount), ("@AttachmentCount", e.AttachmentCount), ("@PreparingDurationSeconds", e.PreparingDurationSeconds),
            ("@BackupThroughputBytesPerSec", e.BackupThroughputBytesPerSec), ("@BytesReceived", e.BytesReceived),
            ("@WireBytesReceived", e.WireBytesReceived), ("@WireBytesWritten", e.WireBytesWritten), ("@WireFilesReceived", e.WireFilesReceived),
            ("@DomainBreakdownJson", e.DomainBreakdown is null ? null : JsonSerializer.Serialize(e.DomainBreakdown)),
            ("@CreatedAtUtc", BackupStatsDatabase.Date(DateTime.UtcNow)));
    }

    private static Task<int> TrimAsync(SqliteConnection connection, SqliteTransaction transaction, string udid, int maxEntries, CancellationToken cancellationToken)
        => ExecuteAsync(connection, transaction, $"""
            DELETE FROM Backups WHERE DeviceUdid = @Udid AND BackupId NOT IN (
                SELECT BackupId FROM Backups WHERE DeviceUdid = @Udid {NewestFirst} LIMIT @Max)
            """, cancellationToken, ("@Udid", udid), ("@Max", Math.Max(0, maxEntries)));

    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<IReadOnlyList<BackupHistoryEntry>> QueryAsync(SqliteConnection connection, string sql,
        CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        var entries = new List<BackupHistoryEntry>();
        await using var r = await command.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
        {
            var domains = r.Get<string>("DomainBreakdownJson");
            entries.Add(new BackupHistoryEntry
            {
                BackupId = r.GetRequired<string>("BackupId"),
                Device = Device.FromUdid(r.GetRequired<string>("DeviceUdid")),
                Medium = (DeviceTransport)r.GetRequired<int>("Medium"),
                StartTime = r.GetRequired<DateTime>("StartTime"),
                EndTime = r.GetRequired<DateTime>("EndTime"),
                Success = r.GetRequired<bool>("Success"),
                Type = (BackupType)r.GetRequired<int>("BackupType"),
                ErrorMessage = r.Get<string>("ErrorMessage"),
                BackupPath = r.Get<string>("BackupPath"),
                BackupSizeBytes = r.GetRequired<long>("BackupSizeBytes"),
                FilesBackedUp = r.GetRequired<int>("FilesBackedUp"),
                WasStorageOptimized = r.GetRequired<bool>("WasStorageOptimized"),
                UnoptimizedSizeBytes = r.GetRequired<long>("UnoptimizedSizeBytes"),
                ActualSizeBytes = r.GetRequired<long>("ActualSizeBytes"),
                MidBackupBytesSaved = r.GetRequired<long>("MidBackupBytesSaved"),
                MidBackupFilesStubbed = r.GetRequired<int>("MidBackupFilesStubbed"),
                SweepBytesSaved = r.GetRequired<long>("SweepBytesSaved"),
                SweepFilesStubbed = r.GetRequired<int>("SweepFilesStubbed"),
                DomainBreakdown = string.IsNullOrEmpty(domains) ? null : JsonSerializer.Deserialize<Dictionary<string, DomainSavings>>(domains),
                HighWaterMarkBytes = r.GetRequired<long>("HighWaterMarkBytes"),
                ExtractionDbSizeBytes = r.GetRequired<long>("ExtractionDbSizeBytes"),
                RestingFootprintBytes = r.GetRequired<long>("RestingFootprintBytes"),
                MessageCount = r.GetRequired<long>("MessageCount"),
                AttachmentCount = r.GetRequired<long>("AttachmentCount"),
                PreparingDurationSeconds = r.Get<double?>("PreparingDurationSeconds"),
                BackupThroughputBytesPerSec = r.Get<double?>("BackupThroughputBytesPerSec"),
                BytesReceived = r.GetRequired<long>("BytesReceived"),
                WireBytesReceived = r.GetRequired<long>("WireBytesReceived"),
                WireBytesWritten = r.GetRequired<long>("WireBytesWritten"),
                WireFilesReceived = r.GetRequired<int>("WireFilesReceived"),
            });
        }

        return entries;
    }
}
