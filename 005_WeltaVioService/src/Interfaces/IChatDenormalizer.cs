/*
 * Declares passes that fill denormalized chat names and list data for one device by UDID, each
 * returning an int count, plus a backfill that takes no UDID and a way to close the connection.
 */
namespace WeltaVio.Service.Interfaces;

public interface IChatDenormalizer
{
    Task<int> DenormalizeIndividualChatNamesAsync(string udid, CancellationToken cancellationToken);
    Task<int> DenormalizeOrphanedChatNamesAsync(string udid, CancellationToken cancellationToken);
    Task<int> DenormalizeGroupChatNamesAsync(string udid, CancellationToken cancellationToken);
    /// <summary>
    /// progressCallback takes two int values and returns a Task, so an implementation can await
    /// each progress report.
    /// </summary>
    Task<int> PopulateEnhancedChatListAsync(string udid, int batchSize, Func<int, int, Task> progressCallback, CancellationToken cancellationToken);
    Task<int> ExecuteBackfillDenormalizationAsync(CancellationToken cancellationToken);
    Task<int> BackfillHasContactAsync(string udid, CancellationToken cancellationToken);
    Task CloseConnectionAsync();
}
