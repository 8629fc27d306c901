/*
 * Reports whether a device's local backup holds two specific hashed files, and returns true only
 * when both exist. The UDID is checked first, so a bad value gives false without calling the
 * resolver. Any exception from path resolution or the file checks is logged and also becomes
 * false, so callers never see a throw.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;

namespace WeltaVio.Core.Services;

/// <summary>
/// Boundary-owned file-truth probe for local iMobileBackup2 presence.
/// </summary>
public class BackupPresenceProbe : IBackupPresenceProbe
{
    private readonly ILogger<BackupPresenceProbe> _logger;
    private readonly IDevicePathResolver _pathResolver;

    public BackupPresenceProbe(
        ILogger<BackupPresenceProbe> logger,
        IDevicePathResolver pathResolver)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    public bool BackupExists(string udid)
    {
        if (!IsSafeUdid(udid))
        {
            _logger.LogWarning("Backup presence probe rejected an invalid UDID.");
            return false;
        }

        try
        {
            var deviceBackupPath = _pathResolver.GetDeviceBackupDirectory(udid);
            // Both files must exist; && skips the second lookup when the first is missing.
            return HashedBlobExists(deviceBackupPath, "3d0d7e5fb2ce288813306e4d4636395e047a3d28")
                   && HashedBlobExists(deviceBackupPath, "31bb7ba8914766d4ba40d6dfb6113c8b614be442");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Backup presence probe failed for a device; reporting no backup.");
            return false;
        }
    }

    /// <summary>
    /// A file sits under a subfolder named by the first two characters of its ID, so "ab12…" is
    /// found at &lt;backup&gt;/ab/ab12….
    /// </summary>
    private static bool HashedBlobExists(string deviceBackupPath, string fileId)
        => File.Exists(Path.Combine(deviceBackupPath, fileId[..2], fileId));

    /// <summary>
    /// Applies the same checks as DevicePathResolver.ValidateUdid, but returns false instead of
    /// throwing.
    /// </summary>
    private static bool IsSafeUdid(string udid)
        => !string.IsNullOrWhiteSpace(udid)
           && udid.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !udid.Contains("..", StringComparison.Ordinal)
           && !udid.Contains('/', StringComparison.Ordinal)
           && !udid.Contains('\\', StringComparison.Ordinal);
}
