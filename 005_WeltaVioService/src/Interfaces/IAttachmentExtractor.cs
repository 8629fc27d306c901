using Microsoft.Data.Sqlite;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Pulls attachment rows from the iOS chat database and resolves their files against the backup
/// directory, using the device for platform-specific paths.
/// </summary>
public interface IAttachmentExtractor
{
    /// <summary>
    /// Extract attachments from iOS attachment table
    /// </summary>
    /// <param name="iosDb">Connection to iOS ChatStorage.sqlite</param>
    /// <param name="backupPath">Path to iOS backup directory</param>
    /// <param name="device">Device object for platform-specific paths</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of attachments extracted from iOS</returns>
    Task<IEnumerable<Attachment>> ExtractAttachmentsAsync(
        SqliteConnection iosDb,
        string backupPath,
        Device device,
        CancellationToken cancellationToken = default);
}
