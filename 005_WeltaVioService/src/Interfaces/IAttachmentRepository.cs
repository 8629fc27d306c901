using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Repository for attachment data operations
/// </summary>
public interface IAttachmentRepository
{
    /// <summary>
    /// Bulk insert multiple attachments using Dapper's Execute with IEnumerable.
    /// Uses INSERT OR IGNORE to handle duplicates gracefully.
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="attachments">Attachments to insert</param>
    /// <returns>Number of rows successfully inserted</returns>
    Task<int> BulkInsertAsync(string udid, IEnumerable<Attachment> attachments);

    /// <summary>
    /// Returns the five dimension columns for one attachment, or <c>null</c> if no row matches.
    /// </summary>
    Task<(int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation)?>
        GetExistingDimensionsAsync(string udid, string attachmentId);

    /// <summary>
    /// Bulk hydration read: returns the five dimension columns for every attachment row in a single query, keyed by attachmentId.
    /// </summary>
    Task<Dictionary<string, (int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation)>>
        GetAllExistingDimensionsAsync(string udid);

    /// <summary>
    /// Returns the local file path and Live Photo markers of every stored attachment, keyed by attachmentId.
    /// </summary>
    Task<Dictionary<string, (string? localFilePath, Service.Extraction.LivePhotoClassifier.LivePhotoMarkers markers)>>
        GetAllExistingLivePhotoMarkersAsync(string udid);

    /// <summary>
    /// Loads a stored attachment by its attachment id.
    /// </summary>
    Task<Models.Attachment> GetByAttachmentIdAsync(string udid, string attachmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes attachment rows whose ids are not in <paramref name="currentAttachmentIds"/>.
    /// </summary>
    Task<int> DeleteOrphanAttachmentsAsync(
        string udid,
        IEnumerable<string> currentAttachmentIds,
        CancellationToken cancellationToken = default);
}
