using System.ComponentModel;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using Device = WeltaVio.Devices.Contracts.Models.Device;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Links attachment files from iOS backup directory to macOS transfer directory.
/// Handles file lookup, size comparison, and hard link creation with fallback to byte copy.
/// </summary>
public class AttachmentFileLinker : ComponentBase, IAttachmentFileLinker
{
    private readonly IDevicePathResolver _pathResolver;

    /// <summary>
    /// iOS backup storage uses a two-character SHA-1 prefix as the parent directory of every
    /// file it stores. Hard-coded here so the linker doesn't need to reach into RestorePath
    /// for a constant that's specific to the iOS storage layout.
    /// </summary>
    private const int IosBackupSubdirectoryPrefixLength = 2;

    public AttachmentFileLinker(
        ILogger<AttachmentFileLinker> logger,
        IDevicePathResolver pathResolver)
        : base(logger, "FileLinker")
    {
        // A missing resolver fails here at construction rather than at the first attachment.
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    [LogException]
    public async Task<AttachmentLinkResult> LinkAttachmentFileAsync(
        string iosFilename,
        IReadOnlyDictionary<string, string> fileManifest,
        string backupPath,
        Device device,
        long attachmentRowId,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        // Skip attachments with no source filename
        if (string.IsNullOrEmpty(iosFilename))
        {
            // An empty source filename returns Skipped before any argument check, so a null
            // manifest or device goes unnoticed for such rows.
            return new AttachmentLinkResult(AttachmentLinkStatus.Skipped);
        }

        ArgumentNullException.ThrowIfNull(fileManifest);

        // Validate backupPath
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            throw new ArgumentException("Backup path cannot be null or empty.", nameof(backupPath));
        }
        ArgumentNullException.ThrowIfNull(device);

        // Strip iOS protocol prefix (e.g., "~/Library/SMS/Attachments/aa/bb/photo.jpg")
        // This happens when archived data is converted to plain string
        var normalizedFileName = iosFilename.TrimStart('~', '/', '\\');

        // Look up src file from preloaded manifest
        if (!fileManifest.TryGetValue(normalizedFileName, out var backupFileId))
        {
            LogDebug(device, "Attachment file not found in Manifest.db (rowId={RowId}, ext={Extension})",
                attachmentRowId, Path.GetExtension(normalizedFileName));
            return new AttachmentLinkResult(AttachmentLinkStatus.NotInManifest);
        }

        // iOS backup structure: backupPath/prefix/fileID where prefix = first N chars of fileID
        var subdirectory = backupFileId[..IosBackupSubdirectoryPrefixLength];
        // A file ID "abcd…" is stored at backupPath/ab/abcd…; an ID shorter than two characters
        // makes the range above throw.
        var sourceFilePath = Path.Combine(backupPath, subdirectory, backupFileId);

        if (!File.Exists(sourceFilePath))
        {
            LogDebug(device, "Attachment file found in Manifest.db but missing from disk: fileID={FileId}, path={SourcePath}",
                backupFileId, sourceFilePath);
            return new AttachmentLinkResult(AttachmentLinkStatus.MissingFromDisk);
        }

        // Dest file preparation — extension-aware local path; existing deduplication logic below
        var attachmentsDir = _pathResolver.GetAttachmentsPath(device.Udid);
        // The destination name depends only on fileName and rowId, so a rerun for the same row
        // lands on the same path.
        var destinationFilePath = AttachmentPathHelper.ComputeLocalPath(attachmentsDir, fileName, attachmentRowId);

        if (File.Exists(destinationFilePath))
        {
            var sourceInfo = new FileInfo(sourceFilePath);
            var destInfo = new FileInfo(destinationFilePath);

            // Equal size is the only test for an existing file; contents are not compared, so a
            // same-size file is kept as linked.
            if (sourceInfo.Length == destInfo.Length)
            {
                return new AttachmentLinkResult(AttachmentLinkStatus.Linked, destinationFilePath);
            }

            // Size mismatch: relink
            LogInfo(device, "Existing attachment has different size (source: {SourceSize} bytes, dest: {DestSize} bytes), relinking rowId={RowId}",
                sourceInfo.Length, destInfo.Length, attachmentRowId);
            // Deleted first because a hard link cannot be created over an existing path.
            File.Delete(destinationFilePath);
        }

        // Hard link the src file in the backup to the dest
        await Task.Run(() =>
        {
            // Cancellation is checked once, inside the worker, just before linking; a link or copy
            // already started runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A hard link shares the backup's data, so no extra space is used and the file
                // stays while either name exists.
                HardLink.Create(destinationFilePath, sourceFilePath);
            }
            catch (Win32Exception ex) when (HardLink.IsUnsupported(ex))
            {
                LogWarning(device, "Hard link unsupported on this volume, falling back to byte copy: {Source} -> rowId={RowId} ({Error})",
                    sourceFilePath, attachmentRowId, ex.Message);
                // Only errors that HardLink.IsUnsupported accepts fall back to a copy; any other
                // failure propagates out of this method.
                File.Copy(sourceFilePath, destinationFilePath, overwrite: true);
            }
        }, cancellationToken);

        LogDebug(device, "Linked attachment: {Source} -> rowId={RowId}", sourceFilePath, attachmentRowId);
        // Linked is returned for both a hard link and a byte copy, so callers cannot tell them
        // apart.
        return new AttachmentLinkResult(AttachmentLinkStatus.Linked, destinationFilePath);
    }
}
