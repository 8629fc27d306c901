using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Per-device backup history capped by maxEntries; adds and imports trim to that cap, so entries
/// beyond it are dropped oldest first.
/// </summary>
public interface IBackupHistoryRepository
{
    /// <summary>Append a new backup attempt. Trims to maxEntries per device.</summary>
    Task AddAsync(BackupHistoryEntry entry, int maxEntries, CancellationToken cancellationToken = default);

    /// <summary>All entries for a device, newest first.</summary>
    Task<IReadOnlyList<BackupHistoryEntry>> GetByUdidAsync(string udid, int maxEntries, CancellationToken cancellationToken = default);

    /// <summary>Most recent successful entry for the device (any backup type), or null if not found.</summary>
    Task<BackupHistoryEntry?> GetMostRecentSuccessfulAsync(string udid, CancellationToken cancellationToken = default);

    /// <summary>Applies <paramref name="updater"/> to the device's most recent entry and persists it.</summary>
    Task UpdateMostRecentAsync(
        string udid,
        Action<BackupHistoryEntry> updater,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rewrite a device's persisted history rows from the caller's <paramref name="entries"/>.
    /// </summary>
    Task UpdateEntriesAsync(
        string udid,
        IReadOnlyList<BackupHistoryEntry> entries,
        CancellationToken cancellationToken = default);

    /// <summary>Imports entries for a device; returns the number imported.</summary>
    Task<int> ImportAsync(
        string udid,
        IReadOnlyList<BackupHistoryEntry> entries,
        int maxEntries,
        CancellationToken cancellationToken = default);
}
