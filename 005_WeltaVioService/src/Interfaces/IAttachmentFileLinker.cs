using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Resolves one attachment's file through the backup manifest and links it locally; the row id
/// keeps local names unique when filenames collide.
/// </summary>
public interface IAttachmentFileLinker
{
    /// <summary>
    /// Links an attachment file from iOS backup to local WeltaVio directory
    /// </summary>
    /// <param name="iosFilename">Original filename from iOS (with ~ prefix)</param>
    /// <param name="fileManifest">Dictionary mapping filename and fileID to hashed backup path</param>
    /// <param name="backupPath">Path to iOS backup directory</param>
    /// <param name="device">Device object for platform-specific paths</param>
    /// <param name="attachmentRowId">Attachment row ID (for unique naming)</param>
    /// <param name="fileName">Optional filename from LocalFilePath (preferred over iosFilename)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result with local path if successful, null if file not found</returns>
    Task<AttachmentLinkResult> LinkAttachmentFileAsync(
        string iosFilename,
        IReadOnlyDictionary<string, string> fileManifest,
        string backupPath,
        Device device,
        long attachmentRowId,
        string fileName,
        CancellationToken cancellationToken = default);
}
