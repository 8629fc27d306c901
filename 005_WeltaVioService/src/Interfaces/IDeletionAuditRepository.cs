using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Repository for deletion audit trail operations
/// </summary>
public interface IDeletionAuditRepository
{
    /// <summary>
    /// Record that a message has been deleted from iOS
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="messageId">The ID of the message that was deleted</param>
    /// <param name="deviceUdid">Optional device UDID for device-specific tracking</param>
    /// <returns>The created audit entry</returns>
    Task<DeletionAuditEntry> RecordDeletionAsync(string udid, string messageId, string? deviceUdid = null);

    /// <summary>
    /// Record that a previously deleted message has been restored on iOS
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="messageId">The ID of the message that was restored</param>
    /// <param name="deviceUdid">Optional device UDID for device-specific tracking</param>
    /// <returns>The created audit entry</returns>
    Task<DeletionAuditEntry> RecordRestorationAsync(string udid, string messageId, string? deviceUdid = null);

    /// <summary>
    /// Get the full audit history for a message
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="messageId">The ID of the message</param>
    /// <returns>Collection of audit entries ordered by timestamp</returns>
    Task<IEnumerable<DeletionAuditEntry>> GetAuditHistoryAsync(string udid, string messageId);
}
