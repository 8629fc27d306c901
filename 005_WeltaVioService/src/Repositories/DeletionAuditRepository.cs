/*
 * Writes and reads a trail of message deletion and restoration events in the deletion_audit table.
 * The two Record methods check their arguments and build an entry with a fresh GUID and the
 * current UTC time. They pass it to InsertAuditEntryAsync, which writes one row.
 * GetAuditHistoryAsync reads all rows for a message back, newest first. SQLite errors are logged
 * with the message ID and then rethrown, so callers still see the failure.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Attributes;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Deletion audit repository.
/// </summary>
[LogAllExceptions]
public class DeletionAuditRepository : Repository, IDeletionAuditRepository {
    #region DatabaseOperations

    /// <summary>
    /// This is the round-trip format. For the UTC times stored here it gives fixed-width text
    /// ending in Z, so sorting the text in GetAuditHistoryAsync matches time order.
    /// </summary>
    private const string DateTimeFormat = "O";
    /// <summary>
    /// These are the Operation column values, and readers get the same strings back unchanged.
    /// </summary>
    private const string OperationDeleted = "deleted";
    private const string OperationRestored = "restored";

    /// <summary>
    /// Initializes a new instance of the <see cref="DeletionAuditRepository"/> class.
    /// </summary>
    public DeletionAuditRepository(
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        ILogger<DeletionAuditRepository> logger)
        : base(contextAccessor, connectionFactory, logger, nameof(DeletionAuditRepository)) {
    }

    /// <summary>
    /// Records a message deletion event in the audit table.
    /// </summary>
    public async Task<DeletionAuditEntry> RecordDeletionAsync(
        string udid,
        string messageId,
        string? deviceUdid = null) {
        // Blank or whitespace-only identifiers are rejected before any entry is built, so no row
        // is written for them.
        if (string.IsNullOrWhiteSpace(udid)) {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (string.IsNullOrWhiteSpace(messageId)) {
            throw new ArgumentException("Message ID cannot be null or empty", nameof(messageId));
        }

        // Each call gets a new GUID, so recording the same message twice adds two separate rows
        // instead of updating one.
        var entry = new DeletionAuditEntry
        {
            AuditId = Guid.NewGuid().ToString(),
            MessageId = messageId,
            Operation = OperationDeleted,
            DetectedAt = DateTime.UtcNow,
            DeviceUdid = deviceUdid,
        };

        await InsertAuditEntryAsync(udid, entry);
        // The returned entry is the same object that was inserted, so its AuditId and DetectedAt
        // match the stored row.
        return entry;
    }

    /// <summary>
    /// Records a message restoration event in the audit table.
    /// </summary>
    public async Task<DeletionAuditEntry> RecordRestorationAsync(
        string udid,
        string messageId,
        string? deviceUdid = null) {
        if (string.IsNullOrWhiteSpace(udid)) {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (string.IsNullOrWhiteSpace(messageId)) {
            throw new ArgumentException("Message ID cannot be null or empty", nameof(messageId));
        }

        // This has the same shape as a deletion entry and only the Operation value differs, so one
        // message's history mixes both kinds in time order.
        var entry = new DeletionAuditEntry
        {
            AuditId = Guid.NewGuid().ToString(),
            MessageId = messageId,
            Operation = OperationRestored,
            DetectedAt = DateTime.UtcNow,
            DeviceUdid = deviceUdid,
        };

        await InsertAuditEntryAsync(udid, entry);
        return entry;
    }

    /// <summary>
    /// Retrieves the audit history for a specific message.
    /// </summary>
    public async Task<IEnumerable<DeletionAuditEntry>> GetAuditHistoryAsync(
        string udid,
        string messageId) {
        if (string.IsNullOrWhiteSpace(udid)) {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (string.IsNullOrWhiteSpace(messageId)) {
            throw new ArgumentException("Message ID cannot be null or empty", nameof(messageId));
        }

        try {
            using var connection = await GetConnectionAsync();
            using var command = connection.CreateCommand();

            // DESC puts the most recent event first, so the first entry shows the message's latest
            // recorded operation.
            command.CommandText = @"
        SELECT AuditId, MessageId, Operation, DetectedAt, DeviceUdid
        FROM deletion_audit
        WHERE MessageId = @MessageId
        ORDER BY DetectedAt DESC";

            command.Parameters.AddWithValue("@MessageId", messageId);

            // DeviceUdid uses the non-required getter because the insert writes SQL NULL when no
            // device was given.
            var results = await this.ExecuteReaderAsync<DeletionAuditEntry>(command, nameof(GetAuditHistoryAsync), reader => new DeletionAuditEntry
            {
                AuditId = reader.GetRequired<string>("AuditId"),
                MessageId = reader.GetRequired<string>("MessageId"),
                Operation = reader.GetRequired<string>("Operation"),
                DetectedAt = reader.GetRequired<DateTime>("DetectedAt"),
                DeviceUdid = reader.Get<string?>("DeviceUdid"),
            });
            return results;
        }
        catch (SqliteException ex) {
            LogException(ex, Device, "Failed to retrieve audit history for message {MessageId}", messageId);
            // The bare throw rethrows with the original stack trace after logging. Exception types
            // other than SqliteException are not caught here.
            throw;
        }
    }

    /// <summary>
    /// Inserts an audit entry into the deletion_audit table.
    /// </summary>
    private async Task InsertAuditEntryAsync(string udid, DeletionAuditEntry entry) {
        try {
            using var connection = await GetConnectionAsync();
            using var command = connection.CreateCommand();

            command.CommandText = @"
        INSERT INTO deletion_audit (AuditId, MessageId, Operation, DetectedAt, DeviceUdid)
        VALUES (@AuditId, @MessageId, @Operation, @DetectedAt, @DeviceUdid)";

            command.Parameters.AddWithValue("@AuditId", entry.AuditId);
            command.Parameters.AddWithValue("@MessageId", entry.MessageId);
            command.Parameters.AddWithValue("@Operation", entry.Operation);
            // The time is stored as round-trip text, which is the form the DESC sort in
            // GetAuditHistoryAsync relies on.
            command.Parameters.AddWithValue("@DetectedAt", entry.DetectedAt.ToString(DateTimeFormat));
            // The cast to object lets the null-coalescing pick DBNull.Value, so a missing device
            // is written as SQL NULL.
            command.Parameters.AddWithValue("@DeviceUdid", (object?) entry.DeviceUdid ?? DBNull.Value);

            await ExecuteNonQueryAsync(command, nameof(InsertAuditEntryAsync));
        }
        catch (SqliteException ex) {
            LogException(ex, Device, "Failed to insert audit entry for message {MessageId}, operation {Operation}", entry.MessageId, entry.Operation);
            throw;
        }
    }
    #endregion
}
