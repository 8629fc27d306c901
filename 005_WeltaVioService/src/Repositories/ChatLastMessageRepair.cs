using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repairs chat rows whose <c>Chats.LastMessageDate</c> is NULL while the chat still has
/// eligible messages (<c>IsDeleted = 0</c> and <c>MessageType NOT IN (2, 3)</c>).
///
/// When such chats are found, the denormalized LastMessage* fields are recomputed from the live
/// messages. It is safe to run repeatedly: after a successful repair no chat matches the predicate,
/// so later runs do nothing.
/// </summary>
public sealed class ChatLastMessageRepair : Repository, IChatLastMessageRepair
{
    // Chats processed per PopulateEnhancedChatListAsync call. Bounds the per-transaction IN(...)
    // parameter count; the SQL builder builds one (@pN) parameter per chat in the batch.
    private const int RepairBatchSize = 100;

    /// <summary>
    /// The predicate must match the eligibility rules of PopulateEnhancedChatListAsync, or chats
    /// counted here would never be repaired and would stay counted.
    /// </summary>
    private const string CountChatsNeedingRepairSql = @"
        SELECT COUNT(*) AS DamagedChatCount
        FROM Chats
        WHERE Chats.LastMessageDate IS NULL
          AND EXISTS (
            SELECT 1 FROM Messages
            WHERE Messages.ChatId = Chats.ChatId
              AND Messages.IsDeleted = 0
              AND Messages.MessageType NOT IN (2, 3)
          )";

    private readonly IChatDenormalizer _chatDenormalizer;

    public ChatLastMessageRepair(
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        IChatDenormalizer chatDenormalizer,
        ILogger<ChatLastMessageRepair> logger)
        : base(contextAccessor, connectionFactory, logger, nameof(ChatLastMessageRepair))
    {
        _chatDenormalizer = chatDenormalizer ?? throw new ArgumentNullException(nameof(chatDenormalizer));
    }

    /// <summary>
    /// Counts chats whose LastMessageDate is still NULL despite having eligible messages.
    /// </summary>
    [LogException]
    public async Task<int> CountChatsNeedingRepairAsync(CancellationToken cancellationToken)
    {
        return await WithConnectionAsync(async connection =>
        {
            await using var command = connection.CreateCommand();
            command.CommandText = CountChatsNeedingRepairSql;
            command.CommandTimeout = 60;

            return await ExecuteSingleAsync(command, nameof(CountChatsNeedingRepairAsync),
                reader => reader.GetRequired<int>("DamagedChatCount"), cancellationToken);
        });
    }

    /// <summary>
    /// Recomputes denormalized fields when any chat has a NULL LastMessageDate and eligible messages.
    /// Returns the number of chats repaired (zero when no chat needs repair).
    /// </summary>
    [LogException]
    public async Task<int> RepairAsync(string udid, CancellationToken cancellationToken)
    {
        // Counting first skips the full rewrite of every eligible chat when nothing is damaged.
        var damagedCount = await CountChatsNeedingRepairAsync(cancellationToken);
        if (damagedCount == 0)
        {
            return 0;
        }

        LogInfo(Device, "#2548 repair: {Count} chat(s) have eligible messages but a NULL LastMessageDate; recomputing", damagedCount);

        // PopulateEnhancedChatListAsync updates every chat that has eligible messages, which includes
        // the damaged set. It re-renders every LastMessage* field from the live messages.
        await _chatDenormalizer.PopulateEnhancedChatListAsync(udid, RepairBatchSize, null, cancellationToken);

        var remaining = await CountChatsNeedingRepairAsync(cancellationToken);
        // Derived from the before and after counts, e.g. 5 damaged and 1 remaining gives 4. Writes
        // to other chats during the run can skew this number.
        var repaired = damagedCount - remaining;
        LogInfo(Device, "#2548 repair: repaired {Repaired} chat(s); {Remaining} still NULL", repaired, remaining);
        return repaired;
    }
}
