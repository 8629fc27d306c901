/*
 * Maps stored backup history entries to DTOs in reverse list order, optionally capped to a number
 * of entries.
 */
using System.Collections.Generic;
using System.Linq;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.Service.Extensions;

internal static class BackupHistoryProjection
{
    public static List<BackupHistoryDto> ToDtos(IReadOnlyList<BackupHistoryEntry> history, int limit)
    {
        // Enumerable.Reverse is lazy and leaves the source list unchanged.
        IEnumerable<BackupHistoryEntry> selected = history.Reverse();
        // A zero or negative limit means no cap; with five entries and limit 2, the last two
        // entries are returned, last one first.
        if (limit > 0)
        {
            selected = selected.Take(limit);
        }

        return selected.Select(ToDto).ToList();
    }

    /// <summary>
    /// The backup type is sent as its enum name string.
    /// </summary>
    private static BackupHistoryDto ToDto(BackupHistoryEntry entry) => new()
    {
        BackupId = entry.BackupId,
        Medium = entry.Medium,
        StartTime = entry.StartTime,
        EndTime = entry.EndTime,
        Success = entry.Success,
        Type = entry.Type.ToString(),
        BackupSizeBytes = entry.BackupSizeBytes,
        FilesBackedUp = entry.FilesBackedUp,
        ErrorMessage = entry.ErrorMessage,
        RestingFootprintBytes = entry.RestingFootprintBytes,
    };
}
