using WeltaVio.Service.Models;
using System.Data.Common;
namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Extraction works on a temporary copy of the backup; CleanupAsync must follow CreateAsync,
/// otherwise the copy stays on disk.
/// </summary>
public interface IWorkingDirectoryManager
{
    /// <summary>
    /// Creates a temporary working directory for extraction from the backup directory.
    /// </summary>
    Task<WorkingDirectory> CreateAsync(
        string backupPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a manifest of the files in the iOS backup directory.
    /// </summary>
    Task<AttachmentManifest> BuildManifestAsync(
        string backupPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a working directory and all its contents.
    /// </summary>
    Task CleanupAsync(
        WorkingDirectory workingDirectory,
        CancellationToken cancellationToken = default);
}
