using Microsoft.Extensions.Logging;
using Netimobiledevice.Backup;
using Netimobiledevice.Plist;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration.StateHandlers;

namespace WeltaVio.Service.Components;

/// <summary>
/// Production implementation of <see cref="IBackupStatusPlistResetter"/>.
///
/// Before a resume attempt, resets the device's Status.plist to a clean baseline
/// (BackupState=New, SnapshotState=Finished) so the device re-diffs incrementally.
/// An already-clean file is left untouched; an unreadable one is rewritten from scratch.
/// </summary>
internal sealed class BackupStatusPlistResetter : ComponentBase, IBackupStatusPlistResetter
{
    public BackupStatusPlistResetter(ILogger logger)
        : base(logger, "Backup Status.plist Resetter")
    {
    }

    public StatusPlistResetOutcome ResetForResume(string backupRootPath, Device device)
    {
        var statusPlistPath = Path.Combine(backupRootPath, device.Udid, "Status.plist");

        if (!File.Exists(statusPlistPath))
        {
            return StatusPlistResetOutcome.NoStatusPlist;
        }

        // Parse once: detects the already-clean state and keeps the loaded status's other fields.
        var existing = TryReadStatusPlist(statusPlistPath, device);

        // Already-clean case: no disk write needed (avoids slow AtomicFile I/O every resume).
        if (existing is not null
            && existing.BackupState == BackupState.New
            && existing.SnapshotState == SnapshotState.Finished)
        {
            LogDebug(device,
                "Resume Status.plist already clean (BackupState=New, SnapshotState=Finished) — no reset needed");
            return StatusPlistResetOutcome.AlreadyClean;
        }

        // When the file existed but failed to parse, the rewrite starts from a default
        // BackupStatus, so any other fields it held are lost.
        var status = existing ?? new BackupStatus();
        // Captured before the state fields are mutated; it decides between the Reset and Rewritten
        // outcomes after the write.
        var wasPresent = existing is not null;

        status.BackupState = BackupState.New;
        status.SnapshotState = SnapshotState.Finished;

        try
        {
            var bytes = PropertyList.SaveAsByteArray(status.ToPlist(), PlistFormat.Binary);
            // The write goes through AtomicFile rather than File.WriteAllBytes, so the
            // Status.plist swap is not performed as an in-place overwrite.
            AtomicFile.WriteAllBytes(statusPlistPath, bytes);
        }
        catch (Exception ex)
        {
            // Non-critical: even if the reset fails, AFC transfer may still proceed correctly
            // because the device matches completed .mddata files by content. Surface as default.
            LogWarning(device, "Failed to reset Status.plist for resume (non-critical): {Path} — {Error}",
                statusPlistPath, ex.Message);
            // A failed write reports NoStatusPlist, the same outcome as a missing file, so callers
            // cannot tell a write error from absence.
            return StatusPlistResetOutcome.NoStatusPlist;
        }

        if (wasPresent)
        {
            LogInfo(device,
                "Resume attempt — reset stale mid-snapshot Status.plist to clean baseline (New/Finished) so the device re-diffs incrementally: {Path}",
                statusPlistPath);
            return StatusPlistResetOutcome.Reset;
        }

        LogInfo(device,
            "Resume attempt — Status.plist was unreadable; wrote a fresh clean baseline (New/Finished): {Path}",
            statusPlistPath);
        return StatusPlistResetOutcome.Rewritten;
    }

    private BackupStatus? TryReadStatusPlist(string statusPlistPath, Device device)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(statusPlistPath);
            var root = PropertyList.LoadFromByteArray(bytes).AsDictionaryNode();
            // Any exception from reading, loading or ParsePlist lands in the catch below and
            // yields null.
            return BackupStatus.ParsePlist(root, Logger);
        }
        catch (Exception ex)
        {
            // Parse failure (corruption, partial write) — caller falls back to fresh status.
            LogDebug(device,
                "Could not parse existing Status.plist on resume ({Error}) — will rewrite a clean baseline",
                ex.Message);
            return null;
        }
    }
}
