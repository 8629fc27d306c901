using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Data;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Polls;
using WeltaVio.Service.Data;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repository for managing message data persistence in the SQLite database.
/// </summary>
public class MessageRepository : Repository, IMessageRepository
{
    #region SQL Constants

    /// <summary>
    /// Upsert message - Insert new or update existing with full duplicate prevention via ON CONFLICT
    /// </summary>
    private const string InsertMessageSql = @"
        INSERT INTO Messages
            (MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData)
        VALUES
            (@MessageId, @ChatId, @SenderContactId, @Content, @MessageDate, @IsSent, @IsIMessage, @IsRead, @DateRead, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @AttributedBody, @DecodedText, @AssociatedMessageGuid, @AssociatedMessageType, @ReplyToGuid, @IosGuid, @ThreadOriginatorGuid, @ThreadOriginatorPart, @IsAudioMessage, @MessageType, @AttachmentCount, @AttachmentPreview, @ExpressiveSendStyleId, @BalloonBundleId, @PayloadData, @DateEdited, @IsEdited, @IsUnsent, @IsSentBySiri, @ServiceType, @GroupEventType, @GroupEventData, @ReactionSummary, @ReplyToContent, @ReplyToSenderName, @ReplyToSenderContactId, @EditHistory, @LinkPreviewTitle, @LinkPreviewDescription, @LinkPreviewSiteName, @LinkPreviewImageUrl, @IsScheduled, @ScheduledSendTime, @PollData)
        ON CONFLICT(MessageId) DO UPDATE SET
            ChatId = excluded.ChatId,
            SenderContactId = excluded.SenderContactId,
            Content = excluded.Content,
            MessageDate = excluded.MessageDate,
            IsSent = excluded.IsSent,
            IsIMessage = excluded.IsIMessage,
            IsRead = excluded.IsRead,
            DateRead = excluded.DateRead,
            IsDeleted = excluded.IsDeleted,
            -- Keep a deletion timestamp already on the row: DeletionDetector stamps its own
            -- detection time, and re-extraction would otherwise erase it every run.
            DeletedAt = CASE WHEN excluded.IsDeleted = 1
                             THEN COALESCE(excluded.DeletedAt, Messages.DeletedAt)
                             ELSE NULL END,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            AttributedBody = excluded.AttributedBody,
            DecodedText = excluded.DecodedText,
            AssociatedMessageGuid = excluded.AssociatedMessageGuid,
            AssociatedMessageType = excluded.AssociatedMessageType,
            ReplyToGuid = excluded.ReplyToGuid,
            IosGuid = excluded.IosGuid,
            ThreadOriginatorGuid = excluded.ThreadOriginatorGuid,
            ThreadOriginatorPart = excluded.ThreadOriginatorPart,
            IsAudioMessage = excluded.IsAudioMessage,
            MessageType = excluded.MessageType,
            -- DO NOT update denormalized attachment fields - populated post-insertion
            -- AttachmentCount = excluded.AttachmentCount,
            -- AttachmentPreview = excluded.AttachmentPreview,
            ExpressiveSendStyleId = excluded.ExpressiveSendStyleId,
            BalloonBundleId = excluded.BalloonBundleId,
            PayloadData = excluded.PayloadData,
            DateEdited = excluded.DateEdited,
            IsEdited = excluded.IsEdited,
            IsUnsent = excluded.IsUnsent,
            IsSentBySiri = excluded.IsSentBySiri,
            ServiceType = excluded.ServiceType,
            GroupEventType = excluded.GroupEventType,
            GroupEventData = excluded.GroupEventData,
            -- DO NOT update denormalized fields - populated post-insertion
            -- ReactionSummary = excluded.ReactionSummary,
            -- ReplyToContent = excluded.ReplyToContent,
            -- ReplyToSenderName = excluded.ReplyToSenderName,
            -- ReplyToSenderContactId = excluded.ReplyToSenderContactId,
            EditHistory = excluded.EditHistory,
            LinkPreviewTitle = excluded.LinkPreviewTitle,
            LinkPreviewDescription = excluded.LinkPreviewDescription,
            LinkPreviewSiteName = excluded.LinkPreviewSiteName,
            -- LinkPreviewImageUrl intentionally excluded from UPDATE: starts as the iOS og:image URL,
            -- then ExtractingLinkPreviewImagesStateHandler downloads the image and rewrites this field
            -- to a local relative path. Overwriting it on every re-extraction would clobber the local path
            -- and force the downloader to re-fetch every image each run.
            -- LinkPreviewImageUrl = excluded.LinkPreviewImageUrl
            -- Scheduled message state must be refreshed on re-extraction so that IsScheduled flips
            -- to false once the iOS device actually sends the message (and the iOS date column
            -- reflects the real send time instead of the planned one).
            IsScheduled = excluded.IsScheduled,
            ScheduledSendTime = excluded.ScheduledSendTime
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change or are critical
            -- This reduces re-extraction overhead from 28 comparisons to 8 comparisons per row
            -- Trade-off: Very rare field changes (ExpressiveSendStyleId, BalloonBundleId, etc.)
            -- may not trigger updates, but these fields almost never change post-insertion
            Messages.Content IS NOT excluded.Content
            OR Messages.DecodedText IS NOT excluded.DecodedText
            OR Messages.IsRead != excluded.IsRead
            OR Messages.DateRead IS NOT excluded.DateRead
            OR Messages.IsDeleted != excluded.IsDeleted
            OR Messages.MessageType IS NOT excluded.MessageType
            OR Messages.IsEdited != excluded.IsEdited
            OR Messages.IsUnsent != excluded.IsUnsent
            OR Messages.DateEdited IS NOT excluded.DateEdited
            OR Messages.EditHistory IS NOT excluded.EditHistory
            OR Messages.IsScheduled != excluded.IsScheduled
            OR Messages.ScheduledSendTime IS NOT excluded.ScheduledSendTime
        RETURNING CreatedAt, UpdatedAt;
    ";

    /// <summary>
    /// Get message by its iOS GUID
    /// </summary>
    private const string GetByGuidSql = @"
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    ";

    /// <summary>
    /// Get all message GUIDs (WebApp handles search filtering)
    /// </summary>
    private const string GetAllMessageGuidsSql = @"
        SELECT MessageId FROM Messages WHERE IsDeleted = 0";

    private const string GetDeletedMessageGuidsSql = @"
        SELECT MessageId FROM Messages WHERE IsDeleted = 1";

    /// <summary>
    /// Mark message as deleted (soft delete)
    /// </summary>
    private const string MarkAsDeletedSql = @"
        UPDATE Messages
        SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
        WHERE MessageId = @MessageId";

    /// <summary>
    /// Mark message as restored (clear soft delete)
    /// </summary>
    private const string MarkAsRestoredSql = @"
        UPDATE Messages
        SET IsDeleted = 0, DeletedAt = NULL, UpdatedAt = @UpdatedAt
        WHERE MessageId = @MessageId";

    /// <summary>
    /// Get messages for a conversation, newest first. The <c>{0}</c> placeholder receives the
    /// ReactionSenderSummary projection.
    /// </summary>
    private const string GetMessagesByConversationSqlFormat = @"
        SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content, m.MessageDate, m.IsSent, m.IsIMessage, m.IsRead, m.DateRead, m.IsDeleted, m.DeletedAt, m.CreatedAt, m.UpdatedAt, m.AttributedBody, m.DecodedText, m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.IosGuid, m.ThreadOriginatorGuid, m.ThreadOriginatorPart, m.IsAudioMessage, m.MessageType, m.AttachmentCount, m.AttachmentPreview, m.ExpressiveSendStyleId, m.BalloonBundleId, m.PayloadData, m.DateEdited, m.IsEdited, m.IsUnsent, m.IsSentBySiri, m.ServiceType, m.GroupEventType, m.GroupEventData, m.ReactionSummary, {0}, m.ReplyToContent, m.ReplyToSenderName, m.ReplyToSenderContactId, m.EditHistory, m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl, m.IsScheduled, m.ScheduledSendTime, m.PollData
        FROM Messages m
        WHERE m.ChatId = @ChatId
          AND (@IncludeDeleted = 1 OR m.IsDeleted = 0)
          AND (@IncludeUnsent = 1 OR m.IsUnsent = 0)
          AND (@BeforeDate IS NULL OR m.MessageDate < @BeforeDate)
          AND (@FilterFrom IS NULL OR m.MessageDate >= @FilterFrom)
          AND (@FilterTo IS NULL OR m.MessageDate <= @FilterTo)
        ORDER BY m.MessageDate DESC
        LIMIT @PageSize";

    /// <summary>
    /// Default batch size for bulk insert operations
    /// </summary>
    private const int BatchSize = 1000;

    /// <summary>
    /// Sets <c>Messages.LinkPreviewImageUrl</c> for a single row. Used by
    /// <c>ExtractingLinkPreviewImagesStateHandler</c> to write the local relative path or a failure
    /// sentinel. The WHERE clause narrows to a single MessageId; no-op when the row does not exist.
    /// </summary>
    private const string UpdateLinkPreviewImageUrlSql = @"
        UPDATE Messages
        SET LinkPreviewImageUrl = @LocalPath
        WHERE MessageId = @MessageId";

    /// <summary>
    /// Candidate rows for the ExtractingLinkPreviewImages phase. Selection criteria:
    /// <list type="number">
    ///   <item><description>Message has a link preview (<c>LinkPreviewTitle</c> non-empty) and non-null content.</description></item>
    ///   <item><description><c>LinkPreviewImageUrl</c> is NULL (no og:image extracted yet) OR starts with
    ///         <c>http</c> (extracted but not yet downloaded — covers both <c>http://</c> and
    ///         <c>https://</c> absolute URLs).</description></item>
    /// </list>
    /// </summary>
    private const string GetMessagesNeedingLinkPreviewImageSql = @"
        SELECT DISTINCT m.MessageId, m.Content
        FROM Messages m
        WHERE m.LinkPreviewTitle IS NOT NULL
          AND m.LinkPreviewTitle != ''
          AND m.Content IS NOT NULL
          AND (
              m.LinkPreviewImageUrl IS NULL
              OR m.LinkPreviewImageUrl LIKE 'http%'
          )";

    /// <summary>
    /// Plugin-payload attachment for a message. <para>
    /// Only payloads with <c>FileSize &gt; 1000</c> bytes qualify — small payloads (typically just a
    /// URL string with no bundled image) are not real rich previews. The largest file wins on
    /// duplicates.
    /// </para>
    /// </summary>
    private const string GetPluginPayloadAttachmentSql = @"
        SELECT FilePath
        FROM Attachments
        WHERE MessageId = @MessageId
          AND FileName LIKE '%.pluginPayloadAttachment'
          AND FileSize > 1000
        ORDER BY FileSize DESC
        LIMIT 1";

    /// <summary>
    /// Counts visible messages older than a cutoff and returns the oldest such date.
    /// </summary>
    private const string CountOlderMessagesSql = @"
        SELECT COUNT(*) AS Count, MIN(MessageDate) AS OldestHiddenDate
        FROM Messages
        WHERE ChatId = @ChatId
          AND MessageDate < @Cutoff
          AND IsDeleted = 0";

    /// <summary>
    /// Previews of older messages whose content matches a search term.
    /// </summary>
    private const string SearchOlderMessagesPreviewSql = @"
        SELECT m.MessageId, m.MessageDate AS Date, ct.DisplayName AS SenderName
        FROM Messages m
        LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
        WHERE m.ChatId = @ChatId
          AND m.MessageDate < @Cutoff
          AND m.IsDeleted = 0
          AND m.Content LIKE @SearchTerm
        ORDER BY m.MessageDate DESC
        LIMIT @MaxPreview";

    /// <summary>
    /// Counts older messages whose content matches a search term.
    /// </summary>
    private const string CountOlderMatchesSql = @"
        SELECT COUNT(*)
        FROM Messages
        WHERE ChatId = @ChatId
          AND MessageDate < @Cutoff
          AND IsDeleted = 0
          AND Content LIKE @SearchTerm";

    /// <summary>
    /// Fills the reply preview fields (content, sender name, sender contact and date) from each reply's parent message.
    /// </summary>
    public static readonly string ReplyPreviewSql = $@"
            WITH ParentMessages AS (
                SELECT
                    p.IosGuid,
                    {AttachmentPreviewSql.PreviewCaseExpression("p", false, "[Message]")} AS ReplyContent,
                    {AttachmentPreviewSql.AttachmentLabelExpression("p")} AS AttachmentContent,
                    c.DisplayName AS SenderName,
                    p.SenderContactId,
                    p.MessageDate
                FROM Messages p
                LEFT JOIN Contacts c ON p.SenderContactId = c.ContactId
                WHERE p.IosGuid IS NOT NULL
            )
            UPDATE Messages
            SET
                ReplyToContent = (
                    SELECT CASE
                        WHEN {ReplyPartSql.IsAttachmentPart("Messages.ThreadOriginatorPart")}
                             AND pm.AttachmentContent IS NOT NULL
                        THEN pm.AttachmentContent
                        ELSE pm.ReplyContent
                    END
                    FROM ParentMessages pm
                    WHERE pm.IosGuid = Messages.ThreadOriginatorGuid
                ),
                ReplyToSenderName = (
                    SELECT pm.SenderName
                    FROM ParentMessages pm
                    WHERE pm.IosGuid = Messages.ThreadOriginatorGuid
                ),
                ReplyToSenderContactId = (
                    SELECT pm.SenderContactId
                    FROM ParentMessages pm
                    WHERE pm.IosGuid = Messages.ThreadOriginatorGuid
                ),
                ReplyToMessageDate = (
                    SELECT pm.MessageDate
                    FROM ParentMessages pm
                    WHERE pm.IosGuid = Messages.ThreadOriginatorGuid
                )
            WHERE ThreadOriginatorGuid IS NOT NULL
              AND EXISTS (SELECT 1 FROM ParentMessages WHERE IosGuid = Messages.ThreadOriginatorGuid)";

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageRepository"/> class.
    /// </summary>
    /// <param name="contextAccessor">Device context accessor</param>
    /// <param name="connectionFactory">The connection factory</param>
    /// <param name="logger">The logger instance</param>
    public MessageRepository(IDeviceContextAccessor contextAccessor, IScopedConnectionFactory connectionFactory, ILogger<MessageRepository> logger)
        : base(contextAccessor, connectionFactory, logger, "MessageRepository")
    {
    }

    #region Insert Operations

    /// <summary>
    /// Bulk inserts messages using batch processing for efficient database operations.
    /// </summary>
    /// <param name="messages">The messages to insert</param>
    /// <returns>The number of messages successfully inserted</returns>
    [LogException]
    public async Task<int> BulkInsertAsync(IEnumerable<Message> messages)
    {
        if (messages == null)
        {
            throw new ArgumentNullException(nameof(messages));
        }

        // The input is materialised once so that the count check and the chunking do not enumerate
        // a lazy source twice.
        var messageList = messages.ToList();
        if (messageList.Count == 0)
        {
            LogInfo(Device,"No messages to insert");
            return 0;
        }

        try
        {
            // No connection lock is taken here, unlike the link-preview methods, which acquire one
            // before they use the connection.
            var connection = await GetConnectionAsync();
            int insertedCount = 0;

            // Process in batches for better performance
            foreach (var batch in messageList.Chunk(BatchSize))
            {
                // Only fresh inserts are counted. Updated and unchanged rows, and rows that
                // failed, add nothing, so the total can be lower than the input count.
                int batchInserted = await InsertBatchAsync(connection, batch);
                insertedCount += batchInserted;
            }

            LogInfo(Device, "Inserted {Count} messages into database", insertedCount);
            return insertedCount;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to bulk insert messages");
            throw;
        }
    }

    /// <summary>
    /// Bulk inserts messages with detailed FK violation reporting for phase-gating decisions.
    /// Returns categorized results including FK violation details for ChatId and SenderContactId.
    /// </summary>
    /// <param name="messages">The messages to insert</param>
    /// <returns>Detailed insert result with FK violation samples</returns>
    [LogException]
    public async Task<BulkInsertResult> BulkInsertWithReportAsync(IEnumerable<Message> messages)
    {
        if (messages == null)
        {
            throw new ArgumentNullException(nameof(messages));
        }

        var messageList = messages.ToList();
        // An empty input returns an all-zero result with an empty violation list rather than null,
        // so callers can read the fields without a null check.
        if (messageList.Count == 0)
        {
            LogInfo(Device,"No messages to insert");
            return new BulkInsertResult
            {
                InsertedCount = 0,
                UpdatedCount = 0,
                UnchangedCount = 0,
                ForeignKeyViolations = new List<ForeignKeyViolationSample>(),
                OtherErrorCount = 0
            };
        }

        try
        {
            var connection = await GetConnectionAsync();
            int insertedCount = 0;
            int updatedCount = 0;
            int unchangedCount = 0;
            var allFkViolations = new List<ForeignKeyViolationSample>();
            int otherErrors = 0;

            // Process in batches for better performance
            foreach (var batch in messageList.Chunk(BatchSize))
            {
                var batchResult = await InsertBatchWithDetailsAsync(connection, batch);
                insertedCount += batchResult.InsertedCount;
                updatedCount += batchResult.UpdatedCount;
                unchangedCount += batchResult.UnchangedCount;
                allFkViolations.AddRange(batchResult.ForeignKeyViolations);
                otherErrors += batchResult.OtherErrorCount;
            }

            var result = new BulkInsertResult
            {
                InsertedCount = insertedCount,
                UpdatedCount = updatedCount,
                UnchangedCount = unchangedCount,
                ForeignKeyViolations = allFkViolations,
                OtherErrorCount = otherErrors
            };

            LogDebug(Device,"Message operation complete: {Inserted} inserted, {Updated} updated, {Unchanged} unchanged, {FKViolations} FK violations, {OtherErrors} other errors",
                insertedCount, updatedCount, unchangedCount, allFkViolations.Count, otherErrors);

            // Log FK violation summary for diagnostics
            if (allFkViolations.Count > 0)
            {
                // Samples with a null or empty ChatId are skipped. The log shows at most 10
                // distinct ids, while the returned result keeps every violation.
                var chatIdStrings = allFkViolations
                    .Where(fk => !string.IsNullOrEmpty(fk.ChatId))
                    .Select(fk => fk.ChatId)
                    .Distinct()
                    .Take(10)
                    .ToList();

                var senderIdStrings = allFkViolations
                    .Where(fk => !string.IsNullOrEmpty(fk.SenderContactId))
                    .Select(fk => fk.SenderContactId)
                    .Distinct()
                    .Take(10)
                    .ToList();

                LogWarning(Device,"FK violation samples - ChatIds (first 10 unique): {ChatIds}", string.Join(", ", chatIdStrings));
                LogWarning(Device,"FK violation samples - SenderContactIds (first 10 unique): {SenderContactIds}", string.Join(", ", senderIdStrings));
                LogWarning(Device,"Note: Use FK diagnostics in ExtractingMessagesStateHandler to determine which FK constraint is failing");
            }

            return result;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to bulk insert messages");
            throw;
        }
    }

    #endregion

    #region Post-Processing Updates

    /// <summary>
    /// Updates the AttachmentCount field for all messages based on their attachments.
    /// This should be called after all attachments have been inserted.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages updated</returns>
    [LogException]
    public async Task<int> PopulateAttachmentCountAsync(string udid, CancellationToken cancellationToken)
    {
        // The join key is Attachments.MessageId = Messages.MessageId. Messages with no live
        // attachment are not touched, so they keep whatever count they already had; the count is
        // not reset to 0.
        const string sql = @"
            WITH AttachmentCounts AS (
                SELECT MessageId, COUNT(*) AS cnt
                FROM Attachments
                WHERE IsDeleted = 0
                GROUP BY MessageId
            )
            UPDATE Messages
            SET AttachmentCount = (
                SELECT cnt FROM AttachmentCounts WHERE AttachmentCounts.MessageId = Messages.MessageId
            )
            WHERE EXISTS (
                SELECT 1 FROM AttachmentCounts WHERE AttachmentCounts.MessageId = Messages.MessageId
            )";

        LogInfo(Device, "Updating attachment counts...");
        // The longer timeout allows the full-table aggregate and update on a large backup.
        int rowsAffected = await ExecuteSqlAsync(sql, cancellationToken, commandTimeout: 180);
        LogInfo(Device, "Attachment counts updated: {Count} messages", rowsAffected);
        return rowsAffected;
    }

    /// <summary>
    /// Updates the AttachmentPreview JSON field for all messages based on their attachments.
    /// This should be called after all attachments have been inserted.
    /// Generates JSON array with Type, Name, and MimeType for each attachment.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages updated</returns>
    [LogException]
    public async Task<int> PopulateAttachmentPreviewAsync(string udid, CancellationToken cancellationToken)
    {
        // Attachment types outside 0 to 7 are reported as 'generic'. The order of entries in the
        // JSON array follows SQLite's grouping order, and no ORDER BY sets it.
        const string sql = @"
            WITH AttachmentPreviews AS (
                SELECT
                    MessageId,
                    json_group_array(
                        json_object(
                            'Type', LOWER(
                                CASE AttachmentType
                                    WHEN 0 THEN 'generic'
                                    WHEN 1 THEN 'image'
                                    WHEN 2 THEN 'video'
                                    WHEN 3 THEN 'audio'
                                    WHEN 4 THEN 'sticker'
                                    WHEN 5 THEN 'vcard'
                                    WHEN 6 THEN 'location'
                                    WHEN 7 THEN 'document'
                                    ELSE 'generic'
                                END
                            ),
                            'Name', FileName,
                            'MimeType', MimeType
                        )
                    ) AS preview_json
                FROM Attachments
                WHERE IsDeleted = 0
                GROUP BY MessageId
            )
            UPDATE Messages
            SET AttachmentPreview = (
                SELECT preview_json FROM AttachmentPreviews
                WHERE AttachmentPreviews.MessageId = Messages.MessageId
            )
            WHERE EXISTS (
                SELECT 1 FROM AttachmentPreviews
                WHERE AttachmentPreviews.MessageId = Messages.MessageId
            )";

        int rowsAffected = await ExecuteSqlAsync(sql, cancellationToken, commandTimeout: 120);

        return rowsAffected;
    }

    /// <summary>
    /// Updates the ServiceType field for all messages that don't have it set.
    /// Derives from IsIMessage — falls back to "SMS" for non-iMessage messages without a known service type.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages updated</returns>
    [LogException]
    public async Task<int> PopulateServiceTypeAsync(string udid, CancellationToken cancellationToken)
    {
        // Only rows with no ServiceType are filled, so a value taken from the backup is never
        // overwritten and a re-run changes nothing.
        const string sql = @"
            UPDATE Messages
            SET ServiceType = CASE WHEN IsIMessage = 1 THEN 'iMessage' ELSE 'SMS' END
            WHERE ServiceType IS NULL";

        int rowsAffected = await ExecuteSqlAsync(sql, cancellationToken, commandTimeout: 120);

        return rowsAffected;
    }

    /// <summary>
    /// Populates the ReplyToContent, ReplyToSenderName, ReplyToSenderContactId and ReplyToMessageDate
    /// fields for reply messages by looking up the parent message. This avoids correlated subqueries
    /// at read time.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages updated</returns>
    [LogException]
    public async Task<int> PopulateReplyPreviewAsync(string udid, CancellationToken cancellationToken)
    {
        // This should run after all messages are inserted. A reply whose parent is not yet stored,
        // or whose parent has no IosGuid, is left unchanged, because of the EXISTS guard.
        int rowsAffected = await ExecuteSqlAsync(ReplyPreviewSql, cancellationToken, commandTimeout: 120);
        return rowsAffected;
    }

    /// <summary>
    /// Aggregates poll messages by parsing PayloadData for poll creation and vote data.
    /// Builds aggregated PollData JSON on creation messages with the voters of each option
    /// and the option the device owner voted for.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of poll creation messages updated</returns>
    [LogException]
    public async Task<int> AggregatePollsAsync(string udid, CancellationToken cancellationToken)
    {
        return await WithConnectionAsync(async connection =>
        {
            // Pass 1: Collect poll creation and vote data
            var pollCreations = new Dictionary<string, (string MessageId, PollPayloadDecoder.PollCreationData Creation)>(StringComparer.OrdinalIgnoreCase);
            var pollVotes = new Dictionary<string, List<(PollPayloadDecoder.PollVoteData Vote, string? SenderName, bool IsSent, DateTime MessageDate)>>(StringComparer.OrdinalIgnoreCase);

            using var cmd = connection.CreateCommand();
            cmd.CommandTimeout = 120;
            cmd.CommandText = @"
                SELECT m.MessageId, m.MessageType, m.PayloadData,
                       ct.DisplayName AS SenderName, m.IsSent, m.MessageDate
                FROM Messages m
                LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
                WHERE m.MessageType IN (4, 5)
                  AND m.PayloadData IS NOT NULL
                  AND m.IsDeleted = 0";

            var pollRows = await ExecuteReaderAsync(cmd, nameof(AggregatePollsAsync), reader => (
                MessageId: reader.GetRequired<string>("MessageId"),
                MessageType: (MessageType)reader.GetRequired<int>("MessageType"),
                Payload: reader.Get<byte[]>("PayloadData"),
                SenderName: reader.Get<string>("SenderName"),
                IsSent: reader.GetRequired<bool>("IsSent"),
                MessageDate: reader.GetRequired<DateTime>("MessageDate")), cancellationToken);

            foreach (var row in pollRows)
            {
                // An empty payload is skipped just as a null one is, and so is any payload the
                // decoder cannot read.
                if (row.Payload == null || row.Payload.Length == 0) continue;

                if (row.MessageType == MessageType.PollCreation)
                {
                    var creation = PollPayloadDecoder.TryDecodePollCreation(row.Payload);
                    if (creation != null)
                    {
                        pollCreations[creation.SessionIdentifier] = (row.MessageId, creation);
                    }
                }
                else if (row.MessageType == MessageType.PollVote)
                {
                    var vote = PollPayloadDecoder.TryDecodePollVote(row.Payload);
                    if (vote != null)
                    {
                        if (!pollVotes.TryGetValue(vote.SessionIdentifier, out var sessionVotes))
                        {
                            sessionVotes = new List<(PollPayloadDecoder.PollVoteData Vote, string? SenderName, bool IsSent, DateTime MessageDate)>();
                            pollVotes[vote.SessionIdentifier] = sessionVotes;
                        }
                        sessionVotes.Add((vote, row.SenderName, row.IsSent, row.MessageDate));
                    }
                }
            }

            // Pass 2: Collect the voters of each option per session and remember which
            // option the device owner voted for.
            int updatedCount = 0;
            // Votes whose session has no matching creation message are read but never stored
            // anywhere.
            foreach (var kvp in pollCreations)
            {
                var sessionId = kvp.Key;
                var messageId = kvp.Value.MessageId;
                var creation = kvp.Value.Creation;

                // Every declared option gets an empty voter list first, so an option with no votes
                // still appears with a count of 0.
                var optionVoters = new Dictionary<string, List<(string Name, DateTime VotedAt)>>(StringComparer.Ordinal);
                foreach (var option in creation.Options)
                {
                    optionVoters[option.OptionIdentifier] = new List<(string Name, DateTime VotedAt)>();
                }

                string? myVoteOption = null;
                if (pollVotes.TryGetValue(sessionId, out var votesForSession))
                {
                    foreach (var (voteData, senderName, isSent, votedAt) in votesForSession)
                    {
                        // A voter with no contact name is shown as "Me" for the device owner's own
                        // vote and as "Unknown" otherwise.
                        string voterName = senderName ?? (isSent ? "Me" : "Unknown");
                        foreach (var vote in voteData.Votes)
                        {
                            if (!optionVoters.TryGetValue(vote.VoteOptionIdentifier, out var voterList))
                            {
                                voterList = new List<(string Name, DateTime VotedAt)>();
                                // A vote for an option the creation does not list is still
                                // collected. It is dropped at the projection below, which walks
                                // only creation.Options.
                                optionVoters[vote.VoteOptionIdentifier] = voterList;
                            }
                            // Nothing removes repeats, so a sender who voted in several messages
                            // is listed once per vote.
                            voterList.Add((voterName, votedAt));
                            if (isSent)
                            {
                                // If the owner has several votes, the last one read wins, and read
                                // order follows the query with no ORDER BY.
                                myVoteOption = vote.VoteOptionIdentifier;
                            }
                        }
                    }
                }

                var optionVotes = creation.Options.Select(opt =>
                {
                    var voters = optionVoters.TryGetValue(opt.OptionIdentifier, out var found)
                        ? found
                        : new List<(string Name, DateTime VotedAt)>();
                    return new
                    {
                        identifier = opt.OptionIdentifier,
                        text = opt.Text,
                        count = voters.Count,
                        selectedFor = voters.Select(v => new { name = v.Name, votedAt = v.VotedAt.ToUniversalTime().ToString("o") }).ToArray()
                    };
                }).ToArray();

                var pollAggregate = new
                {
                    title = creation.Title ?? string.Empty,
                    votedByMe = myVoteOption,
                    options = optionVotes
                };

                string pollJson = JsonSerializer.Serialize(pollAggregate);

                // Update the poll creation message with aggregated data
                using var updateCmd = connection.CreateCommand();
                updateCmd.CommandTimeout = 60;
                updateCmd.CommandText = "UPDATE Messages SET PollData = @pollData WHERE MessageId = @messageId";
                updateCmd.Parameters.AddWithValue("@pollData", pollJson);
                updateCmd.Parameters.AddWithValue("@messageId", messageId);
                // One UPDATE runs per poll, on the same connection and with no transaction around
                // the loop. Each write is therefore committed on its own.
                updatedCount += await updateCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            LogInfo(Device, "Poll aggregation complete: {UpdatedCount} poll messages updated", updatedCount);
            return updatedCount;
        });
    }

    /// <summary>
    /// Aggregates iOS 18 custom emoji reactions and classic tapback reactions from reaction messages onto their parent messages.
    /// Groups by parent message and emoji type/classic reaction type, counts reactions, and updates the ReactionSummary field with JSON.
    /// </summary>
    /// <param name="udid">Device UDID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Tuple of (classic reactions updated, iOS 18 reactions updated)</returns>
    [LogException]
    public async Task<(int reactionRows, int stickerRows)> AggregateReactionsAsync(string udid, CancellationToken cancellationToken)
    {
        return await WithConnectionAsync(async connection =>
        {
            int classicCount = 0;
            int ios18Count = 0;
            var classicParents = new HashSet<string>();

            // Step 1: Classic reactions (AssociatedMessageType between 2000-2005) — SQL aggregation (no JOIN needed)
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = 120;
                cmd.CommandText = @"
                WITH ReactionCounts AS (
                    SELECT
                        CASE
                            WHEN r.AssociatedMessageGuid LIKE 'p:%/%' THEN
                                SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                            WHEN r.AssociatedMessageGuid LIKE 'bp:%' THEN
                                SUBSTR(r.AssociatedMessageGuid, 4)
                            ELSE r.AssociatedMessageGuid
                        END AS ParentGuid,
                        r.AssociatedMessageType,
                        COUNT(*) as cnt,
                        -- #2564: owner-sent subset of the SAME group. Adding an aggregate does not
                        -- touch the GROUP BY, so `cnt` — and therefore ReactionSummary — is
                        -- byte-identical to what it was before this column existed. This MUST be a
                        -- conditional SUM over IsSent: a plain COUNT(*) here would equal `cnt` and
                        -- mark every tapback owner-sent, which is the exact always-true sender the
                        -- ticket warns against.
                        SUM(CASE WHEN r.IsSent = 1 THEN 1 ELSE 0 END) AS sentCnt
                    FROM Messages r
                    WHERE r.AssociatedMessageType BETWEEN 2000 AND 2005
                      AND r.MessageType = 2
                      AND r.IsDeleted = 0
                    GROUP BY ParentGuid, r.AssociatedMessageType
                )
                UPDATE Messages
                SET ReactionSummary = (
                    SELECT json_group_object(
                        CASE rc.AssociatedMessageType
                            WHEN 2000 THEN 'love'
                            WHEN 2001 THEN 'like'
                            WHEN 2002 THEN 'dislike'
                            WHEN 2003 THEN 'laugh'
                            WHEN 2004 THEN 'emphasize'
                            WHEN 2005 THEN 'question'
                        END,
                        rc.cnt
                    )
                    FROM ReactionCounts rc
                    WHERE rc.ParentGuid = Messages.IosGuid
                ),
                -- #2564: same key CASE, but only the rows with at least one owner-sent reaction.
                -- json_group_object over zero rows yields an empty object, so NULLIF collapses the
                -- no-owner-sent-reactions case to NULL, which is the contract the WebApp reads.
                ReactionSenderSummary = NULLIF((
                    SELECT json_group_object(
                        CASE rc.AssociatedMessageType
                            WHEN 2000 THEN 'love'
                            WHEN 2001 THEN 'like'
                            WHEN 2002 THEN 'dislike'
                            WHEN 2003 THEN 'laugh'
                            WHEN 2004 THEN 'emphasize'
                            WHEN 2005 THEN 'question'
                        END,
                        rc.sentCnt
                    )
                    FROM ReactionCounts rc
                    WHERE rc.ParentGuid = Messages.IosGuid
                      AND rc.sentCnt > 0
                ), '{}')
                WHERE EXISTS (
                    SELECT 1 FROM ReactionCounts WHERE ReactionCounts.ParentGuid = Messages.IosGuid
                )
                RETURNING MessageId";

                // The returned count is parent messages touched, not reactions counted.
                classicParents = (await ExecuteReaderAsync(cmd, nameof(AggregateReactionsAsync), reader => reader.GetRequired<string>("MessageId"), cancellationToken)).ToHashSet();
                classicCount = classicParents.Count;
            }

            // Step 2: Emoji reactions — collect in memory, aggregate by parent + emoji type
            var emojiReactionsByMessage = new Dictionary<string, Dictionary<string, int>>();
            // Per-message sender tallies for the same emoji groups, kept in a second
            // parallel structure.
            var emojiSenderByMessage = new Dictionary<string, Dictionary<string, int>>();

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandTimeout = 120;
                cmd.CommandText = @"
                SELECT
                    Messages.MessageId,
                    r.AssociatedMessageGuid,
                    r.AssociatedMessageType,
                    r.Content,
                    rxn_att.EmojiImageShortDescription,
                    COUNT(*) as cnt,
                    -- #2564: owner-sent subset of this same group. An extra aggregate leaves the
                    -- GROUP BY (and therefore `cnt`) untouched.
                    SUM(CASE WHEN r.IsSent = 1 THEN 1 ELSE 0 END) as sentCnt
                FROM Messages
                INNER JOIN Messages r ON (
                    CASE
                        WHEN r.AssociatedMessageGuid LIKE 'U+%:p:%/%' THEN
                            SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                        WHEN r.AssociatedMessageGuid LIKE '%:p:%/%' THEN
                            SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                        WHEN r.AssociatedMessageGuid LIKE '%:bp:%' THEN
                            SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, ':bp:') + 4)
                        WHEN r.AssociatedMessageGuid LIKE 'p:%/%' THEN
                            SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)
                        WHEN r.AssociatedMessageGuid LIKE 'bp:%' THEN
                            SUBSTR(r.AssociatedMessageGuid, 4)
                        ELSE r.AssociatedMessageGuid
                    END
                ) = Messages.IosGuid
                LEFT JOIN Attachments rxn_att ON rxn_att.MessageId = r.IosGuid
                WHERE (r.AssociatedMessageType > 3005
                       OR r.AssociatedMessageType IN (2006, 2007))
                  AND r.MessageType = 2
                  AND r.IsDeleted = 0
                GROUP BY Messages.MessageId, r.AssociatedMessageGuid, r.AssociatedMessageType,
                         r.Content, rxn_att.EmojiImageShortDescription";

                var emojiRows = await ExecuteReaderAsync(cmd, nameof(AggregateReactionsAsync), reader => (
                    MessageId: reader.GetRequired<string>("MessageId"),
                    PillKey: ResolveReactionPillKey(
                        reader.GetRequired<string>("AssociatedMessageGuid"),
                        reader.GetRequired<int>("AssociatedMessageType"),
                        reader.Get<string>("Content"),
                        reader.Get<string>("EmojiImageShortDescription")),
                    Count: reader.GetRequired<int>("cnt"),
                    SentCount: reader.GetRequired<int>("sentCnt")), cancellationToken);

                foreach (var (messageId, emojiType, cnt, sentCnt) in emojiRows)
                {
                    // Rows whose pill key cannot be resolved are dropped from both the total and
                    // the owner-sent tallies.
                    if (!string.IsNullOrEmpty(emojiType))
                    {
                        if (!emojiReactionsByMessage.ContainsKey(messageId))
                            emojiReactionsByMessage[messageId] = new Dictionary<string, int>();

                        // Several rows can resolve to the same pill key, for instance different
                        // GUID prefixes for one emoji, so their counts are added together.
                        if (emojiReactionsByMessage[messageId].ContainsKey(emojiType))
                            emojiReactionsByMessage[messageId][emojiType] += cnt;
                        else
                            emojiReactionsByMessage[messageId][emojiType] = cnt;

                        if (sentCnt > 0)
                        {
                            if (!emojiSenderByMessage.TryGetValue(messageId, out var senderTallies))
                            {
                                senderTallies = new Dictionary<string, int>();
                                emojiSenderByMessage[messageId] = senderTallies;
                            }
                            senderTallies[emojiType] = senderTallies.TryGetValue(emojiType, out var existingSent)
                                ? existingSent + sentCnt
                                : sentCnt;
                        }
                    }
                }
            }

            // Update Messages table with iOS 18 JSON summaries — merge with existing classic counts
            foreach (var (messageId, emojiCounts) in emojiReactionsByMessage)
            {
                // Read existing ReactionSummary only when step 1 just rewrote it with classic tapback counts
                string? existingSummary = null;
                string? existingSenderSummary = null;
                // The read and the write that follow are two separate statements with no
                // transaction around them.
                if (classicParents.Contains(messageId))
                using (var selectCmd = connection.CreateCommand())
                {
                    selectCmd.CommandTimeout = 120;
                    selectCmd.CommandText = "SELECT ReactionSummary, ReactionSenderSummary FROM Messages WHERE MessageId = @messageId";
                    selectCmd.Parameters.AddWithValue("@messageId", messageId);
                    using var selectReader = await selectCmd.ExecuteReaderAsync(cancellationToken);
                    if (await selectReader.ReadAsync(cancellationToken))
                    {
                        existingSummary = selectReader.Get<string>("ReactionSummary");
                        existingSenderSummary = selectReader.Get<string>("ReactionSenderSummary");
                    }
                }

                // Merge emoji counts with existing classic counts
                var mergedSummary = MergeReactionCounts(existingSummary, emojiCounts);
                // Same merge for the sender-owned key set.
                emojiSenderByMessage.TryGetValue(messageId, out var emojiSent);
                // When this parent has no owner-sent emoji, an empty dictionary lets the existing
                // classic sender tallies pass through unchanged.
                var mergedSenderSummary = MergeReactionCounts(existingSenderSummary, emojiSent ?? new Dictionary<string, int>());

                string emojiJson = JsonSerializer.Serialize(mergedSummary);

                using var updateCmd = connection.CreateCommand();
                updateCmd.CommandTimeout = 120;
                updateCmd.CommandText = "UPDATE Messages SET ReactionSummary = @json, ReactionSenderSummary = @senderJson WHERE MessageId = @messageId";
                updateCmd.Parameters.AddWithValue("@json", emojiJson);
                // A merge that yields no owner-sent tallies serializes as an empty JSON
                // object, which is the "empty set" stand-in — the contract is row NULL, not '{}'.
                updateCmd.Parameters.AddWithValue("@senderJson", mergedSenderSummary.Count > 0
                    ? JsonSerializer.Serialize(mergedSenderSummary)
                    : DBNull.Value);
                updateCmd.Parameters.AddWithValue("@messageId", messageId);
                await updateCmd.ExecuteNonQueryAsync(cancellationToken);
                // This counts parent messages updated, even when the UPDATE matched no row.
                ios18Count++;
            }

            return (classicCount, ios18Count);
        });
    }

    /// <summary>
    /// Merges two reaction count dictionaries. Values for matching keys are summed.
    /// If <paramref name="existingJson"/> is null or empty, returns <paramref name="additions"/> as-is.
    /// </summary>
    private static Dictionary<string, int> MergeReactionCounts(string? existingJson, Dictionary<string, int> additions)
    {
        // Deserialize throws if the stored JSON holds values that are not integers. That ends the
        // whole aggregation run.
        var existing = string.IsNullOrEmpty(existingJson)
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, int>>(existingJson);

        if (existing == null)
            return new Dictionary<string, int>(additions);

        foreach (var (key, value) in additions)
        {
            // Matching keys are summed. For example, {"love":2} merged with {"love":1,"🔥":3} gives
            // {"love":3,"🔥":3}.
            existing[key] = existing.TryGetValue(key, out var existingValue) ? existingValue + value : value;
        }

        return existing;
    }

    /// <summary>
    /// Resolves the pill key of an emoji reaction row by delegating to the shared
    /// <see cref="ReactionPillKeyResolver"/>.
    /// </summary>
    internal static string? ResolveReactionPillKey(string associatedGuid, int associatedType, string? content, string? description)
        => ReactionPillKeyResolver.Resolve(associatedGuid, associatedType, content, description);

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Inserts a batch of messages within a single transaction.
    /// Uses single transaction for all messages in the batch instead of individual transactions.
    /// </summary>
    /// <param name="connection">The database connection</param>
    /// <param name="batch">The batch of messages to insert</param>
    /// <returns>The number of messages successfully inserted in this batch</returns>
    private async Task<int> InsertBatchAsync(SqliteConnection connection, IEnumerable<Message> batch)
    {
        var result = await InsertBatchWithDetailsAsync(connection, batch);
        return result.InsertedCount;
    }

    /// <summary>
    /// Inserts a batch of messages within a single transaction and captures detailed FK violation information.
    /// Uses single transaction for all messages in the batch - dramatically faster than individual transactions.
    /// Returns categorized results including FK violation details that can be queried in database.
    /// </summary>
    /// <param name="connection">The database connection</param>
    /// <param name="batch">The batch of messages to insert</param>
    /// <returns>Detailed insert batch result</returns>
    private async Task<BulkInsertResult> InsertBatchWithDetailsAsync(SqliteConnection connection, IEnumerable<Message> batch)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            int insertedCount = 0;
            int updatedCount = 0;
            int unchangedCount = 0;
            var fkViolations = new List<ForeignKeyViolationSample>();
            int otherErrors = 0;

            // Track constraint violation counts per type for summary
            var constraintViolations = new Dictionary<(int, string, string), int>();  // (errorCode, constraintType, column) -> count

            foreach (var message in batch)
            {
                try
                {
                    bool existed;
                    await using (var existsCommand = new SqliteCommand("SELECT 1 FROM Messages WHERE MessageId = @MessageId", connection, transaction))
                    {
                        existsCommand.Parameters.AddWithValue("@MessageId", message.MessageId);
                        existed = await existsCommand.ExecuteScalarAsync() != null;
                    }

                    // Use RETURNING to tell a written row from an unchanged one
                    await using var command = new SqliteCommand(InsertMessageSql, connection, transaction);
                    AddMessageParameters(command, message);

                    // RETURNING clause returns (CreatedAt, UpdatedAt) when a row was written; the existence check above tells INSERT from UPDATE
                    await using var reader = await command.ExecuteReaderAsync();
                    // No row comes back when the upsert's WHERE clause finds none of the tracked
                    // columns changed. The existing row is then left as it was, and it is counted
                    // as unchanged, not as an error.
                    if (await reader.ReadAsync())
                    {
                        // The upsert's UPDATE branch never rewrites CreatedAt or UpdatedAt, so an
                        // updated row keeps the old pair from its first insert. The returned pair
                        // therefore cannot split inserts from updates; the existence check does.
                        if (!existed)
                        {
                            // No row before the upsert means new INSERT
                            insertedCount++;
                        }
                        else
                        {
                            // A row before the upsert means existing row was UPDATEd
                            updatedCount++;
                        }
                    }
                    else
                    {
                        // No RETURNING result means WHERE clause prevented the operation
                        unchangedCount++;
                    }
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
                {
                    // Extended error code tells us which constraint failed
                    // SQLITE_CONSTRAINT_PRIMARYKEY = 1555, SQLITE_CONSTRAINT_UNIQUE = 2067
                    // SQLITE_CONSTRAINT_FOREIGNKEY = 787, SQLITE_CONSTRAINT_NOTNULL = 1299

                    // Categorize constraint violation by extended error code
                    string constraintType;
                    // The column stays "unknown" when SQLite's message does not name a Messages
                    // column, and always for CHECK and unrecognised codes.
                    string column = "unknown";

                    switch (ex.SqliteExtendedErrorCode)
                    {
                        case 1299: // SQLITE_CONSTRAINT_NOTNULL - NOT NULL constraint violation
                            constraintType = "NOT NULL";
                            // Extract column name from error message: "NOT NULL constraint failed: Messages.ColumnName"
                            var notNullMatch = System.Text.RegularExpressions.Regex.Match(ex.Message, @"Messages\.(\w+)");
                            if (notNullMatch.Success)
                                column = notNullMatch.Groups[1].Value;
                            break;

                        case 1555: // SQLITE_CONSTRAINT_PRIMARYKEY - PRIMARY KEY constraint violation
                            constraintType = "PRIMARY KEY";
                            column = "MessageId";
                            break;

                        case 2067: // SQLITE_CONSTRAINT_UNIQUE - UNIQUE constraint violation
                            constraintType = "UNIQUE";
                            // Extract column name if available
                            var uniqueMatch = System.Text.RegularExpressions.Regex.Match(ex.Message, @"Messages\.(\w+)");
                            if (uniqueMatch.Success)
                                column = uniqueMatch.Groups[1].Value;
                            break;

                        case 787: // SQLITE_CONSTRAINT_FOREIGNKEY - FOREIGN KEY constraint violation
                            constraintType = "FOREIGN KEY";
                            // Try to extract which FK column: "FOREIGN KEY constraint failed" doesn't give detail
                            column = "ChatId or SenderContactId"; // We know it's one of these two from the schema
                            break;

                        case 275: // SQLITE_CONSTRAINT_CHECK - CHECK constraint violation (coordinate validation)
                            constraintType = "CHECK";
                            break;

                        default:
                            constraintType = $"UNKNOWN (ExtCode={ex.SqliteExtendedErrorCode})";
                            break;
                    }

                    // Track violation for summary
                    var violationKey = (ex.SqliteExtendedErrorCode, constraintType, column);
                    // The key is the triple of (extended code, type, column). The same code with
                    // two different NOT NULL columns therefore gets two summary lines.
                    if (constraintViolations.ContainsKey(violationKey))
                        constraintViolations[violationKey]++;
                    else
                        constraintViolations[violationKey] = 1;

                    // Capture violation details for the message
                    fkViolations.Add(new ForeignKeyViolationSample
                    {
                        MessageId = message.MessageId,
                        ChatId = message.ChatId,
                        SenderContactId = message.SenderContactId
                    });
                }
                catch (Exception)
                {
                    // Any non-constraint failure is counted but not logged. Its message is not
                    // recorded in the violation samples either.
                    otherErrors++;
                }
            }

            // The batch commits even when some rows failed on a constraint or other error. Each
            // failure is counted and skipped, so a single bad message never costs the other rows
            // in its batch of up to 1000.
            await transaction.CommitAsync();

            // Log constraint violation summary
            if (constraintViolations.Any())
            {
                LogWarning(Device, "Constraint violation summary for batch:");
                foreach (var (key, count) in constraintViolations.OrderByDescending(kv => kv.Value))
                {
                    var (errorCode, constraintType, column) = key;
                    LogWarning(Device, "  - {Count} × {ConstraintType} violation on column '{Column}' (ExtendedErrorCode={ExtCode})",
                        count, constraintType, column, errorCode);
                }
            }

            return new BulkInsertResult
            {
                InsertedCount = insertedCount,
                UpdatedCount = updatedCount,
                UnchangedCount = unchangedCount,
                ForeignKeyViolations = fkViolations,
                OtherErrorCount = otherErrors
            };
        }
        catch (Exception ex)
        {
            // Only a failure outside the per-message handlers gets here, such as the commit itself
            // failing. The whole batch then rolls back and the exception goes up, so none of its
            // counts are returned.
            await transaction.RollbackAsync();
            LogException(ex, Device, "Batch insert failed, rolling back transaction");
            throw;
        }
    }

    /// <summary>
    /// Adds message parameters to the command.
    /// Complexity is 24 due to extensive null handling and type conversion for 40+ message fields.
    /// The method is a flat list of parameter assignments - each has a simple ternary for DBNull handling.
    /// Splitting would harm readability without reducing actual complexity.
    /// </summary>
    private static void AddMessageParameters(SqliteCommand command, Message message)
    {
        command.Parameters.AddWithValue("@MessageId", message.MessageId);
        command.Parameters.AddWithValue("@ChatId", message.ChatId);
        command.Parameters.AddWithValue("@SenderContactId", message.SenderContactId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Content", message.Content ?? (object)DBNull.Value);
        // Dates are stored as round-trip "O" strings. The conversation query's range filters
        // compare these strings as text, so every date must keep this format.
        command.Parameters.AddWithValue("@MessageDate", message.MessageDate.ToString("O"));
        command.Parameters.AddWithValue("@IsSent", message.IsSent ? 1 : 0);
        command.Parameters.AddWithValue("@IsIMessage", message.IsIMessage ? 1 : 0);
        command.Parameters.AddWithValue("@IsRead", message.IsRead ? 1 : 0);
        command.Parameters.AddWithValue("@DateRead", message.DateRead?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IsDeleted", message.IsDeleted ? 1 : 0);
        command.Parameters.AddWithValue("@DeletedAt", message.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@CreatedAt", message.CreatedAt.ToString("O"));
        command.Parameters.AddWithValue("@UpdatedAt", message.UpdatedAt.ToString("O"));
        command.Parameters.AddWithValue("@AttributedBody", message.AttributedBody ?? (object)DBNull.Value);
        // A null DecodedText is stored as an empty string, not NULL. The upsert's DecodedText
        // comparison therefore sees null and empty text as the same value.
        command.Parameters.AddWithValue("@DecodedText", message.DecodedText ?? string.Empty);
        command.Parameters.AddWithValue("@AssociatedMessageGuid", message.AssociatedMessageGuid ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@AssociatedMessageType", message.AssociatedMessageType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ReplyToGuid", message.ReplyToGuid ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IosGuid", message.IosGuid ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ThreadOriginatorGuid", message.ThreadOriginatorGuid ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ThreadOriginatorPart", message.ThreadOriginatorPart ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IsAudioMessage", message.IsAudioMessage ? 1 : 0);
        command.Parameters.AddWithValue("@MessageType", (int)message.MessageType);
        // AttachmentCount and AttachmentPreview are written only on first insert. The upsert
        // leaves them alone on update, so PopulateAttachmentCountAsync and
        // PopulateAttachmentPreviewAsync own them after that.
        command.Parameters.AddWithValue("@AttachmentCount", message.AttachmentCount);
        command.Parameters.AddWithValue("@AttachmentPreview", message.AttachmentPreview ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ExpressiveSendStyleId", message.ExpressiveSendStyleId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@BalloonBundleId", message.BalloonBundleId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@PayloadData", message.PayloadData ?? (object)DBNull.Value);
        // DateEdited is bound as its own value, not as an "O" string like the other dates. A
        // change in its type or format alters what the upsert's DateEdited IS NOT comparison sees.
        command.Parameters.AddWithValue("@DateEdited", message.DateEdited ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IsEdited", message.IsEdited ? 1 : 0);
        command.Parameters.AddWithValue("@IsUnsent", message.IsUnsent ? 1 : 0);
        command.Parameters.AddWithValue("@IsSentBySiri", message.IsSentBySiri ? 1 : 0);
        command.Parameters.AddWithValue("@ServiceType", message.ServiceType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@GroupEventType", message.GroupEventType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@GroupEventData", message.GroupEventData ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ReactionSummary", message.ReactionSummary ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ReplyToContent", message.ReplyToContent ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ReplyToSenderName", message.ReplyToSenderName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ReplyToSenderContactId", message.ReplyToSenderContactId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@EditHistory", message.EditHistory ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@LinkPreviewTitle", message.LinkPreviewTitle ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@LinkPreviewDescription", message.LinkPreviewDescription ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@LinkPreviewSiteName", message.LinkPreviewSiteName ?? (object)DBNull.Value);
        // The image URL is taken only on first insert. Afterwards UpdateLinkPreviewImageUrlAsync
        // owns the column, so a local path or sentinel survives re-extraction.
        command.Parameters.AddWithValue("@LinkPreviewImageUrl", message.LinkPreviewImageUrl ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IsScheduled", message.IsScheduled ? 1 : 0);
        command.Parameters.AddWithValue("@ScheduledSendTime", message.ScheduledSendTime?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@PollData", message.PollData ?? (object)DBNull.Value);
    }

    #endregion

    #region Link-preview media

    /// <inheritdoc />
    public async Task UpdateLinkPreviewImageUrlAsync(
        string messageId,
        string localPathOrSentinel,
        CancellationToken cancellationToken)
    {
        // Whitespace ids are rejected because the update would match no row and fail silently.
        if (string.IsNullOrWhiteSpace(messageId))
            throw new ArgumentException("MessageId must not be null or whitespace.", nameof(messageId));
        if (localPathOrSentinel == null)
            throw new ArgumentNullException(nameof(localPathOrSentinel));

        // The connection lock is held for the whole update, so it cannot interleave with other
        // work that takes this lock.
        await using var _ = await AcquireConnectionLockAsync(cancellationToken);
        var connection = await GetConnectionAsync();

        using var cmd = connection.CreateCommand();

        cmd.CommandText = UpdateLinkPreviewImageUrlSql;
        cmd.Parameters.AddWithValue("@MessageId", messageId);
        cmd.Parameters.AddWithValue("@LocalPath", localPathOrSentinel);

        await ExecuteNonQueryAsync(cmd, nameof(UpdateLinkPreviewImageUrlAsync), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string?> GetPluginPayloadAttachmentPathAsync(
        string messageId,
        CancellationToken cancellationToken)
    {
        await using var _ = await AcquireConnectionLockAsync(cancellationToken);
        var connection = await GetConnectionAsync();

        using var cmd = connection.CreateCommand();
        cmd.CommandText = GetPluginPayloadAttachmentSql;
        cmd.Parameters.AddWithValue("@MessageId", messageId);

        var scalar = await ExecuteScalarAsync(cmd, nameof(GetPluginPayloadAttachmentPathAsync), cancellationToken);
        // A blank or non-text path is reported as null, so callers only need to check for null.
        return scalar is string s && !string.IsNullOrWhiteSpace(s) ? s : null;
    }

    /// <inheritdoc />
    public async Task<List<(string MessageId, string PayloadPath)>> GetMessagesNeedingLinkPreviewImageAsync(
        CancellationToken cancellationToken)
    {
        await using var _ = await AcquireConnectionLockAsync(cancellationToken);
        var connection = await GetConnectionAsync();

        using var cmd = connection.CreateCommand();

        cmd.CommandText = GetMessagesNeedingLinkPreviewImageSql;

        return await ExecuteReaderAsync(cmd, nameof(GetMessagesNeedingLinkPreviewImageAsync),
            reader => (
                MessageId: reader.GetRequired<string>("MessageId"),
                Content: reader.GetRequired<string>("Content")),
            cancellationToken);
    }

    #endregion

    #region Older messages

    /// <inheritdoc />
    public async Task<OlderMessagesTally> CountOlderMessagesAsync(string chatId, DateTime cutoff, CancellationToken cancellationToken = default)
    {
        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(CountOlderMessagesSql, connection);
            command.Parameters.AddWithValue("@ChatId", chatId);
            // The cutoff is bound in "O" form with its kind kept as given. A kind that differs
            // from stored rows compares against them as text, differently from the UTC conversion
            // used by the conversation query.
            command.Parameters.AddWithValue("@Cutoff", cutoff.ToString("O"));

            var tally = await ExecuteSingleAsync(command, nameof(CountOlderMessagesAsync), reader => new OlderMessagesTally(
                Count: reader.GetRequired<int>("Count"),
                OldestHiddenDate: reader.Get<DateTime?>("OldestHiddenDate")), cancellationToken);
            // COUNT always yields one row, so the fallback only matters if no row is read. An
            // empty chat gives 0 and a null oldest date.
            return tally ?? new OlderMessagesTally(0, null);
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to count older messages for chat {ChatId}", chatId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OlderMessagePreview>> SearchOlderMessagesPreviewAsync(
        string chatId, DateTime cutoff, string searchTerm, int maxPreview = 5, CancellationToken cancellationToken = default)
    {
        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(SearchOlderMessagesPreviewSql, connection);
            command.Parameters.AddWithValue("@ChatId", chatId);
            command.Parameters.AddWithValue("@Cutoff", cutoff.ToString("O"));
            // The term is wrapped in % on both sides, and any % or _ in it still act as wildcards.
            // An empty term matches every message with non-null content.
            command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");
            command.Parameters.AddWithValue("@MaxPreview", maxPreview);

            var rows = await ExecuteReaderAsync(command, nameof(SearchOlderMessagesPreviewAsync), reader => new OlderMessagePreview
            {
                MessageId = reader.GetRequired<string>("MessageId"),
                Date = reader.GetRequired<DateTime>("Date"),
                SenderName = reader.Get<string>("SenderName")
            }, cancellationToken);

            return rows;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to search older messages for chat {ChatId} term {Term}", chatId, searchTerm);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<int> CountOlderMatchesAsync(string chatId, DateTime cutoff, string searchTerm, CancellationToken cancellationToken = default)
    {
        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(CountOlderMatchesSql, connection);
            command.Parameters.AddWithValue("@ChatId", chatId);
            command.Parameters.AddWithValue("@Cutoff", cutoff.ToString("O"));
            command.Parameters.AddWithValue("@SearchTerm", "%" + searchTerm + "%");

            var result = await ExecuteScalarAsync(command, nameof(CountOlderMatchesAsync), cancellationToken);
            // SQLite returns COUNT as a 64-bit integer. Any other result type becomes 0.
            return result is long count ? (int)count : 0;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to count older matches for chat {ChatId} term {Term}", chatId, searchTerm);
            throw;
        }
    }

    #endregion

    #region Query Operations

    /// <summary>
    /// Gets a message by its unique iOS GUID.
    /// </summary>
    /// <param name="messageGuid">The iOS message GUID</param>
    /// <returns>The message if found, null otherwise</returns>
    [LogException]
    public async Task<Message?> GetByGuidAsync(string messageGuid)
    {
        if (string.IsNullOrWhiteSpace(messageGuid))
        {
            throw new ArgumentException("Message GUID cannot be null or empty", nameof(messageGuid));
        }

        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(GetByGuidSql, connection);
            // The GUID is matched against MessageId, not IosGuid. Soft-deleted rows are excluded,
            // so a deleted message returns null.
            command.Parameters.AddWithValue("@MessageId", messageGuid);

            var message = await ExecuteSingleAsync(command, nameof(GetByGuidAsync), MessageDatabaseMapper.ReadMessage);

            // Not found is logged at debug level and returned as null, not thrown.
            if (message == null)
            {
                LogDebug(Device, "Message {MessageId} not found", messageGuid);
            }

            return message;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get message by GUID {MessageId}", messageGuid);
            throw;
        }
    }

    /// <summary>
    /// Gets all message GUIDs in the database for deletion tracking.
    /// </summary>
    /// <returns>List of all message GUIDs</returns>
    [LogException]
    public async Task<IEnumerable<string>> GetAllMessageGuidsAsync()
    {
        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(GetAllMessageGuidsSql, connection);

            var guids = await ExecuteReaderAsync(command, nameof(GetAllMessageGuidsAsync), reader => reader.GetRequired<string>("MessageId"));

            LogInfo(Device, "Retrieved {Count} message GUIDs from database", guids.Count);
            return guids;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get all message GUIDs");
            throw;
        }
    }

    /// <summary>
    /// Gets message GUIDs that are already flagged as deleted locally.
    /// </summary>
    /// <returns>List of message GUIDs whose IsDeleted = 1</returns>
    [LogException]
    public async Task<IEnumerable<string>> GetDeletedMessageGuidsAsync()
    {
        try
        {
            var connection = await GetConnectionAsync();
            using var command = new SqliteCommand(GetDeletedMessageGuidsSql, connection);

            var guids = await ExecuteReaderAsync(command, nameof(GetDeletedMessageGuidsAsync), reader => reader.GetRequired<string>("MessageId"));

            LogInfo(Device, "Retrieved {Count} locally-deleted message GUIDs from database", guids.Count);
            return guids;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get locally-deleted message GUIDs");
            throw;
        }
    }

    #endregion

    #region Soft Delete Operations

    /// <summary>
    /// Marks a message as deleted (soft delete) in the database.
    /// </summary>
    /// <param name="messageGuid">The iOS message GUID</param>
    /// <returns>True if the message was marked as deleted, false if not found</returns>
    [LogException]
    public async Task<bool> MarkAsDeletedAsync(string messageGuid)
    {
        if (string.IsNullOrWhiteSpace(messageGuid))
        {
            throw new ArgumentException("Message GUID cannot be null or empty", nameof(messageGuid));
        }

        try
        {
            var connection = await GetConnectionAsync();
            using var transaction = connection.BeginTransaction();

            try
            {
                using var command = new SqliteCommand(MarkAsDeletedSql, connection, transaction);
                command.Parameters.AddWithValue("@MessageId", messageGuid);
                // DeletedAt and UpdatedAt read the clock separately, so they can differ by a tick.
                command.Parameters.AddWithValue("@DeletedAt", DateTime.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("O"));

                int rowsAffected = await ExecuteNonQueryAsync(command, nameof(MarkAsDeletedAsync));
                await transaction.CommitAsync();

                // Zero rows means the id is missing. An already-deleted row still matches, and its
                // DeletedAt is reset to now.
                if (rowsAffected > 0)
                {
                    LogInfo(Device, "Marked message {MessageId} as deleted", messageGuid);
                    return true;
                }
                else
                {
                    LogWarning(Device, "Message {MessageId} not found for deletion", messageGuid);
                    return false;
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to mark message {MessageId} as deleted", messageGuid);
            throw;
        }
    }

    /// <summary>
    /// Marks a message as restored (clears soft delete flag).
    /// </summary>
    /// <param name="messageGuid">The iOS message GUID to restore</param>
    /// <returns>True if the message was restored, false if not found</returns>
    [LogException]
    public async Task<bool> MarkAsRestoredAsync(string messageGuid)
    {
        if (string.IsNullOrWhiteSpace(messageGuid))
        {
            throw new ArgumentException("Message GUID cannot be null or empty", nameof(messageGuid));
        }

        try
        {
            var connection = await GetConnectionAsync();
            using var transaction = connection.BeginTransaction();

            try
            {
                using var command = new SqliteCommand(MarkAsRestoredSql, connection, transaction);
                command.Parameters.AddWithValue("@MessageId", messageGuid);
                command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("O"));

                int rowsAffected = await ExecuteNonQueryAsync(command, nameof(MarkAsRestoredAsync));
                // The commit happens before the row count is checked, so a missing id still
                // commits an empty transaction and returns false.
                await transaction.CommitAsync();

                if (rowsAffected > 0)
                {
                    LogInfo(Device, "Marked message {MessageId} as restored", messageGuid);
                    return true;
                }
                else
                {
                    LogWarning(Device, "Message {MessageId} not found for restoration", messageGuid);
                    return false;
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to mark message {MessageId} as restored", messageGuid);
            throw;
        }
    }

    #endregion

    /// <summary>
    /// Gets paginated messages for a specific conversation, ordered by date descending.
    /// Supports cursor-based pagination with optional date range filtering.
    /// </summary>
    /// <param name="chatId">The chat ID to filter messages</param>
    /// <param name="beforeDate">Cursor for pagination - load messages before this date (null for first page)</param>
    /// <param name="pageSize">Maximum number of messages to return</param>
    /// <param name="filterFrom">Optional start date filter (inclusive)</param>
    /// <param name="filterTo">Optional end date filter (inclusive)</param>
    /// <param name="includeDeleted">Whether to include soft-deleted messages</param>
    /// <param name="includeUnsent">Whether to include unsent messages</param>
    /// <returns>List of messages ordered by date descending</returns>
    [LogException]
    public async Task<List<Message>> GetMessagesByConversationAsync(
        string chatId,
        DateTime? beforeDate,
        int pageSize,
        DateTime? filterFrom = null,
        DateTime? filterTo = null,
        bool includeDeleted = false,
        bool includeUnsent = false)
    {
        if (string.IsNullOrWhiteSpace(chatId))
        {
            throw new ArgumentException("Chat ID cannot be null or empty", nameof(chatId));
        }

        // A page size of zero or less is rejected because LIMIT with a negative value means no
        // limit in SQLite.
        if (pageSize <= 0)
        {
            throw new ArgumentException("Page size must be greater than zero", nameof(pageSize));
        }

        try
        {
            var connection = await GetConnectionAsync();

            // The ReactionSenderSummary column may be missing in an older database; the projection
            // then yields NULL under the column's alias.
            string reactionSenderSummaryProjection = await MessageColumnAvailability.ReactionSenderSummaryProjectionAsync(connection, "m", "Messages");

            // The format has only one placeholder, {0}. Any literal brace added to the SQL
            // template must be doubled, or string.Format throws.
            string sql = string.Format(CultureInfo.InvariantCulture, GetMessagesByConversationSqlFormat, reactionSenderSummaryProjection);

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@ChatId", chatId);
            // Date bounds are bound as ISO-8601 strings; a null bound disables its filter via `IS NULL` in the WHERE clause.
            command.Parameters.AddWithValue("@BeforeDate", AsDateParameter(beforeDate));
            command.Parameters.AddWithValue("@FilterFrom", AsDateParameter(filterFrom));
            command.Parameters.AddWithValue("@FilterTo", AsDateParameter(filterTo));
            command.Parameters.AddWithValue("@PageSize", pageSize);
            // Booleans are bound directly, so they compare with 1 in the flag tests.
            command.Parameters.AddWithValue("@IncludeDeleted", includeDeleted);
            command.Parameters.AddWithValue("@IncludeUnsent", includeUnsent);

            var messages = await ExecuteReaderAsync(command, nameof(GetMessagesByConversationAsync), MessageDatabaseMapper.ReadMessage);

            LogDebug(Device, "Retrieved {Count} messages for chat {ChatId}", messages.Count, chatId);
            return messages;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Failed to get messages for chat {ChatId}", chatId);
            throw;
        }
    }

    /// <summary>
    /// Binds a <c>Messages</c>-date cursor or filter bound (<c>@BeforeDate</c>/<c>@FilterFrom</c>/<c>@FilterTo</c>)
    /// as a UTC ISO-8601 string. A <see langword="null"/> bound stays a SQL NULL, so the <c>IS NULL</c> guards skip it.
    /// </summary>
    private static object AsDateParameter(DateTime? value)
        => value.HasValue ? value.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;
}
