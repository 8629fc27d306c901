using Microsoft.Data.Sqlite;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extraction;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Maps iOS message rows to WeltaVio messages through chatIdMap; rows are reported per batch, and
/// IntegrityRecords fills as a side effect for the integrity writer.
/// </summary>
public interface IMessageExtractor
{
    /// <summary>
    /// Extract messages from iOS ChatStorage.sqlite.
    /// </summary>
    /// <param name="iosDb">Connection to iOS ChatStorage.sqlite</param>
    /// <param name="chatIdMap">Mapping of iOS ROWID to WeltaVio ConversationID</param>
    /// <param name="rowProgress">Optional per-batch report of source rows drained, for parse-phase UI progress</param>
    /// <param name="device">Device for platform-specific handling</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of messages extracted from iOS</returns>
    Task<IEnumerable<Message>> ExtractMessagesAsync(
        SqliteConnection iosDb,
        Dictionary<long, string> chatIdMap,
        IProgress<int>? rowProgress = null,
        Device? device = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-message integrity records accumulated during extraction. Empty before first ExtractMessagesAsync call.
    /// </summary>
    IReadOnlyList<MessageIntegrityRecord> IntegrityRecords { get; }
}
