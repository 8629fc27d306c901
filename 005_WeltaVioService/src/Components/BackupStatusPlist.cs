using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration.StateHandlers;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Core.Models;
using Netimobiledevice.Backup;
using Netimobiledevice.Plist;

namespace WeltaVio.Service.Components;

/// <summary>
/// Reads <c>Status.plist</c> helpers shared by backup orchestration and resume handling.
/// </summary>
internal static class BackupStatusPlist
{
    /// <summary>
    /// Reads the <c>IsFullBackup</c> flag from the device's <c>Status.plist</c>. Returns null when the
    /// backup root is blank, the file or key is missing, or the file cannot be parsed.
    /// </summary>
    public static bool? ReadIsFullBackup(string backupRoot, string udid)
    {
        // A blank root would make Path.Combine yield a relative path resolved against the working
        // directory, so it is refused up front.
        if (string.IsNullOrWhiteSpace(backupRoot))
            return null;

        try
        {
            var path = Path.Combine(backupRoot, udid, "Status.plist");
            if (!File.Exists(path))
                return null;

            var bytes = File.ReadAllBytes(path);
            var root = PropertyList.LoadFromByteArray(bytes).AsDictionaryNode();
            // A present key whose node is not a boolean throws on the cast and falls through to
            // the catch, so a malformed flag reads as "not recorded".
            return root.TryGetValue("IsFullBackup", out var node)
                ? ((BooleanNode)node.AsBooleanNode()).Value
                : null;
        }
        catch (Exception)
        {
            // Every failure collapses to null, which makes TypeOf fall back to the requested
            // option instead of aborting the backup.
            return null;
        }
    }

    /// <summary>
    /// Resolves full-vs-incremental intent: the flag persisted in Status.plist wins; the requested
    /// option applies only when none is recorded.
    /// </summary>
    public static BackupType TypeOf(string backupRoot, string udid, BackupOptions requested)
    {
        var persisted = ReadIsFullBackup(backupRoot, udid);
        // The persisted flag overrides the request in both directions: a recorded false yields
        // Incremental even when FullBackup was requested.
        var ensureFull = persisted ?? requested.FullBackup;

        return ensureFull ? BackupType.Full : BackupType.Incremental;
    }
}
