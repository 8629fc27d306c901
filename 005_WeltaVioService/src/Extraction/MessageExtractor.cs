using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Polls;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Utilities;
using WeltaVio.Core.Utilities.AttributedBody;
using System.Diagnostics;
using System.Text.Json;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Extracts messages from Apple's sms.db (iMessage/SMS database).
/// 
/// iOS Schema (approximated from derivatives of macOS schema):
/// 
/// Table 1: chat_message_join (from iOS DB sms.db)
///   - Bridges conversations to messages
///   - Columns:
///     * chat_id: INTEGER, FK to ios_chat.ROWID (REQUIRED)
///     * message_id: INTEGER, FK to ios_message.ROWID (REQUIRED)
///     * message_date: INTEGER, Heuristic timestamp for mapping where there's orphan messages
///   - Notes:
///     * One chat can have multiple messages (many-to-one conversation)
///     * One message can theoretically belong to multiple chats (mainly for group chat messaging/reactions)
/// 
/// Table 2: ios_chat
///   - Conversation metadata
///   - Columns:
///     * ROWID: INTEGER, PRIMARY KEY (referenced by ios_chat_message_join.chat_id)
///     * guid: TEXT, UNIQUE (external conversation ID, typically phone/email/group-ID)
///     * chat_identifier: TEXT (phone number or email for 1:1 chats)
///     * service_name: TEXT (e.g., "iMessage", "SMS")
/// 
/// Table 3: message (main table)
///   - Individual messages (user-sent, friend-sent, system-events)
///   - Columns:
///     * ROWID: INTEGER, PRIMARY KEY (internal SQLite row ID)
///     * guid: TEXT, UNIQUE (stable external identifier—preferred for deduplication)
///     * text: TEXT (plain-text message content)
///     * handle_id: INTEGER, FK to handle.ROWID (identifies the contact, hidden friends/unresovlable contacts wont map perfectly)
///     * date: INTEGER (iOS timestamp: nanoseconds since Jan 1, 2001, not Unix)
///     * is_from_me: INTEGER, boolean (0 = received, 1 = sent)
///     * is_read: INTEGER, boolean (0 = unread, 1 = read or opened)
///   - Related constraints:
///     * Each message belongs to exactly 1 chat (via ios_chat_message_join)
///     * If handle_id NULL: system event or sent message (check is_from_me)
///     * text can be NULL (e.g., attachment-only)
///   - Indexes:
///     * date (ASC/DESC) for time-range queries
///     * guid for reference resolution
///     * handle_id for contact filtering
///     * ios_chat_message_join.chat_id for conversation-scoped queries
/// 
/// Validation notes:
/// Column changes mentioned above are educated guesses.
/// </summary>
public class MessageExtractor : ComponentBase, IMessageExtractor
{
    private readonly ExtractionReport _report;
    private readonly IContactRepository _contactRepository;
    private readonly ContentResolver _contentResolver;
    private readonly IAttributedBodyDecoder _decoder;
    private List<MessageIntegrityRecord> _integrityRecords = new();

    public IReadOnlyList<MessageIntegrityRecord> IntegrityRecords => _integrityRecords;

    // Mac epoch starts on Jan 1, 2001
    private static readonly DateTime MacEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    // Seconds between the Unix epoch (1970) and the Mac epoch (2001)
    private const int IosEpochOffsetSeconds = 978307200;
    // Maximum anomalies to track per type (prevents memory bloat)
    private const int MaxAnomalySamples = 5;
    // Report progress every N messages to minimize overhead
    private const int ProgressReportInterval = 1000;
    /// <summary>
    /// Rows come out oldest first, so among scheduled duplicates the earliest row is the one kept.
    /// The two LEFT JOINs keep messages that sit in neither join table; such rows get a NULL ChatId
    /// and take the orphan path. A message present in both join tables, or in several chats, yields
    /// one row per match, so it can be mapped more than once.
    /// </summary>
    private const string ConversationMessageQuery = @"
        WITH conversation_messages AS (
            SELECT
                m.ROWID as RowId,
                m.guid as Guid,
                m.text as Text,
                m.handle_id as HandleId,
                h.id as HandleIdentifier,
                m.service as Service,
                m.date as Date,
                m.is_from_me as IsFromMe,
                m.is_read as IsRead,
                m.date_read as DateRead,
                rmj.delete_date as DeleteDate,
                COALESCE(cmj.chat_id, rmj.chat_id) as ChatId,
                c.guid as ChatGuid,
                c.chat_identifier as ChatIdentifier,
                c.service_name as ChatService,
                m.thread_originator_guid as ThreadOriginatorGuid,
                m.thread_originator_part as ThreadOriginatorPart,
                m.is_audio_message as IsAudioMessage,
                m.item_type as ItemType,
                m.associated_message_guid as AssociatedMessageGuid,
                m.associated_message_type as AssociatedMessageType,
                m.expressive_send_style_id as ExpressiveSendStyleId,
                m.balloon_bundle_id as BalloonBundleId,
                m.date_edited as DateEdited,
                m.attributedBody as AttributedBody,
                m.message_summary_info as MessageSummaryInfo,
                m.group_title as GroupTitle,
                m.group_action_type as GroupActionType,
                m.other_handle as OtherHandle,
                m.payload_data as PayloadData,
                m.schedule_type as ScheduleType,
                m.schedule_state as ScheduleState
            FROM ios_message m
            LEFT JOIN ios_chat_message_join cmj ON m.ROWID = cmj.message_id
            LEFT JOIN ios_chat_recoverable_message_join rmj ON m.ROWID = rmj.message_id
            LEFT JOIN ios_chat c ON COALESCE(cmj.chat_id, rmj.chat_id) = c.ROWID
            LEFT JOIN ios_handle h ON m.handle_id = h.ROWID
        )
        SELECT * FROM conversation_messages
        ORDER BY Date ASC";

    public MessageExtractor(
        ILogger<MessageExtractor> logger,
        ExtractionReport report,
        IContactRepository contactRepository,
        ContentResolver contentResolver,
        IAttributedBodyDecoder decoder)
        : base(logger, "Messages")
    {
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _contactRepository = contactRepository ?? throw new ArgumentNullException(nameof(contactRepository));
        _contentResolver = contentResolver ?? throw new ArgumentNullException(nameof(contentResolver));
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
    }

    /// <summary>
    /// Extracts messages from iOS sms.db and maps to internal Message model.
    /// </summary>
    [LogException]
    public async Task<IEnumerable<Message>> ExtractMessagesAsync(
        SqliteConnection iosDb,
        Dictionary<long, string> chatIdMap,
        IProgress<int>? rowProgress = null,
        Device? device = null,
        CancellationToken cancellationToken = default)
    {
        if (iosDb == null) throw new ArgumentNullException(nameof(iosDb));
        if (chatIdMap == null) throw new ArgumentNullException(nameof(chatIdMap));

        try
        {
            // The list is replaced on each call, so IntegrityRecords reflects only the most recent
            // extraction.
            _integrityRecords = new List<MessageIntegrityRecord>();
            var messages = new List<Message>();
            int skippedCount = 0;
            int rowsRead = 0;

            // Microbench instrumentation captures where wall time is spent inside
            // the per-row loop. Only one branch executes per row, so the four stopwatches
            // partition the loop's wall time. Reported after the loop ends.
            var swTotal = Stopwatch.StartNew();
            var swReader = new Stopwatch();
            var swPlist = new Stopwatch();
            var swDecoder = new Stopwatch();

            using (var command = new SqliteCommand(ConversationMessageQuery, iosDb))
            using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // An exception from a single row is logged and the loop moves on to the next row.
                // That row is counted in neither messages nor skippedCount, and its statistics are
                // not tracked.
                while (await reader.ReadAsync(cancellationToken))
                {
                    try
                    {
                        var message = await MapMessageWithContactsAsync(
                            reader, iosDb, chatIdMap, swReader, swPlist, swDecoder, device, cancellationToken);
                        if (message != null)
                        {
                            messages.Add(message);
                        }
                        else
                        {
                            skippedCount++;
                        }

                        // Orphan statistics are counted here for every row that maps, including
                        // skipped rows, but not for rows that threw. This can differ from the
                        // number of samples taken in Case C.
                        TrackMessageStatistics(reader);
                    }
                    catch (Exception ex)
                    {
                        // This read can throw too if the row is malformed. Such an exception
                        // escapes the loop and reaches the outer catch.
                        var rowId = reader.Get<long>("RowId");
                        LogException(ex, device, "Failed to map message at row {RowId}", rowId);
                    }

                    rowsRead++;
                    // Progress is reported every 1000 rows, plus once more at the end. That final
                    // report can repeat a count if rowsRead is an exact multiple of 1000.
                    if (rowProgress != null && rowsRead % ProgressReportInterval == 0)
                    {
                        rowProgress.Report(rowsRead);
                    }
                }
            }

            rowProgress?.Report(rowsRead);

            // Emit one summary line with total elapsed + per-phase
            // breakdown + throughput. Use INFO so it lands in service.log without
            // requiring debug builds. Phases are sequential and non-overlapping, so
            // the four buckets sum to (approximately) totalMs; "other" captures
            // loop overhead, contact-cache lookups, tracking, and integrity capture.
            swTotal.Stop();
            long totalMs = swTotal.ElapsedMilliseconds;
            long readerMs = swReader.ElapsedMilliseconds;
            long plistMs = swPlist.ElapsedMilliseconds;
            long decoderMs = swDecoder.ElapsedMilliseconds;
            // The result is clamped at zero, because the separate stopwatches can add up to
            // slightly more than the total when rounded.
            long otherMs = Math.Max(0L, totalMs - readerMs - plistMs - decoderMs);
            // The rate is divided by 1000 when it is logged, so 50,000 rows in 2,000 ms give
            // 25,000 rows per second, logged as "25.0K".
            double rowsPerSec = totalMs > 0 ? rowsRead / (totalMs / 1000.0) : 0.0;

            // Each bucket is shown as a share of the total, rounded to one decimal place. For
            // example, 300 of 2,000 ms gives 15.0. A total of 0 gives 0 for every bucket.
            double Pct(long bucket) => totalMs > 0 ? Math.Round(bucket * 100.0 / totalMs, 1) : 0.0;

            LogInfo(device,
                "Message extraction perf: {RowCount} rows in {TotalMs}ms ({RowsPerSec:F1}K rows/sec); reader {ReaderPct}%, plist {PlistPct}%, decoder {DecoderPct}%, other {OtherPct}%",
                rowsRead, totalMs, rowsPerSec / 1000.0,
                Pct(readerMs), Pct(plistMs), Pct(decoderMs), Pct(otherMs));

            if (skippedCount > 0)
            {
                LogWarning(device, "Skipped {SkippedCount} messages due to unresolvable ContactIds", skippedCount);
            }

            // Collapse duplicate scheduled-message rows before reporting. Scheduled
            // messages that share (sent, scheduled-time, contact, content) are kept
            // only once; non-scheduled messages pass through unchanged.
            var messagesToReport = DedupeScheduledMessages(messages, out int duplicateCount);
            if (duplicateCount > 0)
            {
                LogDebug(device, "Collapsed {DuplicateCount} duplicate scheduled-message rows", duplicateCount);
            }

            // Filter the integrity records list to only those whose MessageId
            // survived the dedupe gate. This keeps the integrity log's per-type
            // totals aligned with the "Messages Extracted" summary count.
            var keptIds = new HashSet<string>(messagesToReport.Select(m => m.MessageId));
            // Records whose MessageId was dropped by dedupe are removed. Because several rows can
            // share one MessageId, any record with that id is kept as long as one such message
            // survives.
            _integrityRecords = _integrityRecords.Where(r => keptIds.Contains(r.MessageId)).ToList();

            // The final count is taken after dedupe, and it overwrites any earlier value under
            // this key.
            RecordStatistics(messagesToReport.Count);
            return messagesToReport;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to extract messages from iOS backup");
            // The exception is rethrown after logging, so the caller still sees the failure and no
            // partial list is returned.
            throw;
        }
    }

    /// <summary>
    /// Maps an iOS message row to internal Message model.
    /// Resolves chat_id via chatIdMap and sender via lookup service.
    /// </summary>
    private async Task<Message?> MapMessageWithContactsAsync(SqliteDataReader reader, SqliteConnection iosDb, Dictionary<long, string> chatIdMap, Stopwatch? swReader, Stopwatch? swPlist, Stopwatch? swDecoder, Device? device, CancellationToken cancellationToken = default)
    {
        // Row field readout via typed Get<T> is instrumented; column
        // extraction below is pure in-memory work and contributes to the "other" bucket.
        swReader?.Start();
        var row = MessageRowMapper.ReadRow(reader);
        swReader?.Stop();

        long rowId = row.RowId;
        var guid = row.Guid;
        var text = row.Text;
        var handleId = row.HandleId;
        var handleIdentifier = row.HandleIdentifier;
        var service = row.Service;
        long date = row.Date;
        bool isFromMe = row.IsFromMe;
        bool isRead = row.IsRead;
        long? dateRead = row.DateRead;
        long? chatId = row.ChatId;
        string? chatGuid = row.ChatGuid;
        string? chatIdentifier = row.ChatIdentifier;
        var threadOriginatorGuid = row.ThreadOriginatorGuid;
        var threadOriginatorPart = row.ThreadOriginatorPart;
        bool isAudioMessage = row.IsAudioMessage;
        int? itemType = row.ItemType;
        var associatedMessageGuid = row.AssociatedMessageGuid;
        int? associatedMessageType = row.AssociatedMessageType;
        var expressiveSendStyleId = row.ExpressiveSendStyleId;
        var balloonBundleId = row.BalloonBundleId;
        long? dateEdited = row.DateEdited;
        byte[]? attributedBody = row.AttributedBody;
        byte[]? messageSummaryInfo = row.MessageSummaryInfo;
        var groupTitle = row.GroupTitle;
        int? groupActionType = row.GroupActionType;
        var otherHandle = row.OtherHandle;
        byte[]? payloadData = row.PayloadData;
        long? deleteDate = row.DeleteDate;
        int? scheduleType = row.ScheduleType;
        int? scheduleState = row.ScheduleState;

        // Scheduled message detection (mirrors what SMS/iMessage app shows as "Scheduled"/"Send Time").
        // Observed signal shapes in the wild:
        //   Staged (undelivered) entries:   schedule_type ∈ {0, 1}, schedule_state NULL, guid NULL
        //   Queued (yet-to-send) entries:   schedule_type = 2, schedule_state = 2, guid = 'pending…'
        //   Delivered (already sent) entry: schedule_type = 2, schedule_state = NULL, guid = 'pending…'
        //   Delivered entry (1:1 chats):    schedule_type = 0, schedule_state = NULL, guid = 'pending…'
        bool isScheduled = scheduleType is not (null or 0) && scheduleState == 2;

        // Convert dates from iOS timestamp to DateTime
        DateTime messageDate = ConvertFromIosTimestamp(date);
        // 0 = no read signal: SQL stores 0 for "no date_read", but the reader treats
        // 0 as a valid Unix epoch DateTime (1970), which then trips the DateRead >= MessageDate
        // check and demotes every is_read=1 / date_read=0 row from "Read" to "Delivered".
        DateTime? messageDateRead = dateRead is > 0 ? ConvertFromIosTimestamp(dateRead.Value) : null;

        // Texts of 50 characters or fewer, and null text, pass through unchanged.
        string contentPreview = text?.Length > 50 ? text.Substring(0, 50) : text;
        // The id is built from guid, ROWID, raw date and the first 50 characters of text, so a
        // NULL guid (staged scheduled rows) still gives a key. The preview keeps the id the same
        // whether text is 51 characters or 5,000 characters long.
        string messageId = EntityKeyGenerator.GenerateMessageId(guid, rowId, date, contentPreview);

        // Compute date_edited as ISO 8601 string
        string? dateEditedIso = dateEdited.HasValue ? ConvertMacEpochToIso8601(dateEdited.Value) : null;

        // Plist parse + link preview decode bucket.
        swPlist?.Start();
        // Parse message_summary_info for edit history
        var messageSummaryData = BinaryPlistHelper.ParseMessageSummaryInfo(messageSummaryInfo, _decoder, Logger);

        // Detect unsent messages: date_edited is set, but both text and attributedBody
        // are NULL/absent. This means the message was truly UNSENT (not just edited).
        // The content was cleared from the database when unsent.
        bool isUnsent = dateEdited.HasValue && dateEdited.Value > 0
            && string.IsNullOrEmpty(text) && attributedBody == null;

        // A message counts as edited when it is not unsent and edit history is present.
        bool isEdited = !isUnsent && (
            messageSummaryData?.EditChain is { Count: > 0 });

        string? editHistory = BuildEditHistoryJson(messageSummaryData?.EditChain, isEdited);

        // Extract isSentBySiri from message_summary_info
        bool isSentBySiri = messageSummaryData?.IsSentBySiri ?? false;

        // Map serviceType string to MessageServiceType enum (for detecting iMessage/SMS/RCS/WhatsApp)
        MessageServiceType serviceType = MessageServiceTypeConverter.Parse(service);

        // Group-event fields.
        bool isGroupEvent = itemType is not null and not 0;
        // Group action type is kept only for rows whose item_type is non-zero. On a regular
        // message, group_action_type is ignored even when the column holds a value.
        int? serviceSafeGroupActionType = isGroupEvent ? groupActionType : null;
        string? groupEventData = isGroupEvent ? ParseGroupEventData(groupActionType, groupTitle, otherHandle) : null;

        // Parse link preview metadata from payload_data (NSURL keyed archive)
        var linkPreview = BinaryPlistHelper.ParseLinkPreviewData(payloadData, Logger);
        swPlist?.Stop();

        string? senderContactId;
        if (isFromMe)
        {
            senderContactId = _contactRepository.MeContactId;

            if (!isScheduled)
                IncrementStatistic("Sent Messages");
        }
        else if (handleId != null)
        {
            // For received messages, the contact cache is consulted here and may be consulted
            // again in Case C below for the same handle.
            senderContactId = await _contactRepository.ResolveContactIdAsync(handleId.Value);

            // iOS emits group-event rows (group name changes, member additions/removals) with
            // handle_id = 0, which doesn't resolve to any contact. They ARE system events from
            // the local user's perspective, so attribute them to MeContactId rather than
            // dropping. Non-group messages with unresolved handles are still dropped.
            if (senderContactId == null && itemType.HasValue && itemType.Value != 0)
            {
                senderContactId = _contactRepository.MeContactId;
                LogDebug(device,
                    "Group system event (item_type={ItemType}, row {RowId}) has unresolvable handle_id {HandleId}; using MeContactId as system sender",
                    itemType.Value, rowId, handleId);
            }

            if (senderContactId == null)
            {
                LogWarning(device, "Could not resolve ContactId for handle_id {HandleId} (row {RowId}), skipping message", handleId, rowId);
                // Returning null adds the row to skippedCount in the caller, but it adds no
                // integrity record and makes no orphan-sample entry.
                return null;  // Skip this message
            }
        }
        else
        {
            // This branch is reached only when is_from_me is 0 and handle_id is NULL. Sent
            // messages never come here, because the first branch takes them.
            LogWarning(device, "Received message has no handle_id (row {RowId}), skipping message", rowId);
            return null;  // Skip this message
        }

        // ------------------------------------------------------------------
        // ChatId resolution
        //
        // The downstream FK guardrail in SqliteRepository expects ChatId to
        // match the primary-key format produced by ChatIdGenerator.
        //
        // Case A: chat_id is present AND found in chatIdMap. Use the
        // generator-output PK directly. This is the happy path for 1:1
        // and named-group conversations.
        //
        // Case B: chat_id is present but NOT in chatIdMap. Log a warning
        // and regenerate the PK from the ios_chat guid, chat_identifier
        // and ROWID together with the message guid and ROWID.
        //
        // Case C: chat_id is absent. Resolve the sender handle to a
        // contact and derive the PK from that participant; if no contact
        // resolves, generate the PK from the handle identifier, message
        // guid and ROWID. The message is tracked as orphaned.
        // ------------------------------------------------------------------
        string? chatIdentifierValue;
        // Each of the three cases below always assigns chatIdentifierValue before it is used.
        if (chatId.HasValue)
        {
            if (chatIdMap.TryGetValue(chatId.Value, out var mappedChatId))
            {
                // Case A: chat_id present and in map; use the mapped PK.
                chatIdentifierValue = mappedChatId;
            }
            else
            {
                // Case B: chat_id present but unknown to chatIdMap; fall back to the chat guid.
                LogWarning(device, "ios_chat ROWID {ChatRowId} not found in ChatIdMap, using guid fallback", chatId.Value);
                chatIdentifierValue = ChatIdGenerator.Generate(
                    chatGuid,
                    chatIdentifier,
                    chatId,
                    null,
                    guid,
                    rowId);
            }
        }
        else
        {
            // Case C: genuinely no chat_id on this message row.
            // The generator output is always in the PK format expected by
            // SqliteRepository's FK guardrail, whether or not chatIdMap contains it.
            string? primaryContactId = handleId != null
                ? await _contactRepository.ResolveContactIdAsync(handleId.Value)
                : null;

            if (primaryContactId != null)
            {
                chatIdentifierValue = ChatIdGenerator.GenerateFromParticipants(
                    new List<string> { primaryContactId });
            }
            else
            {
                chatIdentifierValue = ChatIdGenerator.Generate(
                    null,
                    null,
                    null,
                    handleIdentifier,
                    guid,
                    rowId);
            }

            // When guid is NULL the sample label falls back to the ROWID, for example "msg_42".
            TrackOrphanedMessage(guid ?? $"msg_{rowId}");
        }

        // Content resolution and NSKeyedUnarchiver decode form the decoder
        // bucket; the decode itself runs only when attributedBody is non-empty.
        // Phase D-A: capture resolver outcome BEFORE ContentNormalizer.Normalize destroys the
        // distinction between "TextTokens had content" and "TextFallback collapsed to ''".
        swDecoder?.Start();
        // The resolver runs before the decoder, and both run inside the decoder stopwatch, so the
        // decoder bucket covers both costs.
        var resolved = _contentResolver.Resolve(text, attributedBody, balloonBundleId, payloadData);

        // Decode attributedBody into plain text when present
        string decodedText = attributedBody is { Length: > 0 }
            ? _decoder.Decode(attributedBody).Text ?? string.Empty
            : string.Empty;
        swDecoder?.Stop();

        string content = resolved.Content;

        // Force Kind=Empty for unsent messages regardless of resolver outcome, so the
        // integrity log matches what the display path shows.
        ResolutionKind normalizedKind = isUnsent ? ResolutionKind.Empty : resolved.Kind;

        // An integrity record is added only for rows that reach this point. Later, after dedupe,
        // the list is filtered to the kept ids.
        _integrityRecords.Add(new MessageIntegrityRecord(
            messageId,
            chatIdentifierValue,
            normalizedKind,
            resolved.LayoutFingerprint,
            resolved.DiagnosticNote,
            guid));

        // Create Message instance
        var message = new Message
        {
            MessageId = messageId,
            ChatId = chatIdentifierValue,
            SenderContactId = senderContactId,
            Content = content,
            MessageDate = messageDate,
            IsSent = isFromMe,
            IsIMessage = MessageServiceTypeConverter.IsIMessage(serviceType),
            IsRead = isRead,
            DateRead = messageDateRead,
            IsDeleted = deleteDate.HasValue && deleteDate.Value > 0,
            DeletedAt = deleteDate.HasValue && deleteDate.Value > 0
                ? ConvertFromIosTimestamp(deleteDate.Value)
                : null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,

            // Rich message metadata
            IosGuid = guid,
            AttributedBody = attributedBody,
            DecodedText = decodedText,
            ThreadOriginatorGuid = threadOriginatorGuid,
            ThreadOriginatorPart = threadOriginatorPart,
            IsAudioMessage = isAudioMessage,
            AssociatedMessageGuid = associatedMessageGuid,
            AssociatedMessageType = associatedMessageType,
            MessageType = ClassifyMessageType(itemType, associatedMessageType, text, balloonBundleId, payloadData),
            ExpressiveSendStyleId = expressiveSendStyleId,
            BalloonBundleId = balloonBundleId,
            PayloadData = payloadData,

            // Edit/unsend tracking
            DateEdited = dateEditedIso,
            IsEdited = isEdited,
            IsUnsent = isUnsent,
            EditHistory = editHistory,

            // Protocol-completeness tracking
            IsSentBySiri = isSentBySiri,
            ServiceType = MessageServiceTypeConverter.ToWireString(serviceType),

            // Link preview metadata from URL balloons
            LinkPreviewTitle = linkPreview?.Title,
            LinkPreviewDescription = linkPreview?.Description,
            LinkPreviewSiteName = linkPreview?.SiteName,
            LinkPreviewImageUrl = linkPreview?.ImageUrl,

            // Group event tracking (gated above)
            GroupEventType = serviceSafeGroupActionType,
            GroupEventData = groupEventData,

            // Scheduled message tracking. schedule_state=2 paired with a non-zero
            // schedule_type means the message is queued for a future delivery time.
            // ScheduledSendTime uses the message date.
            IsScheduled = isScheduled,
            ScheduledSendTime = isScheduled ? messageDate : null
        };

        return message;
    }

    /// <summary>
    /// Collapses scheduled-message rows that duplicate each other on
    /// (IsSent, MessageDate, SenderContactId, Content). iOS can emit both a
    /// staged client-side scheduled entry and the confirmed server-scheduled
    /// entry for the same user action; the two rows produce distinct
    /// message_ids, so the final count would inflate. We dedupe here so the
    /// emitted entity stream matches what the Messages app UI shows as
    /// "Scheduled" / next "Send Time".
    /// </summary>
    private static List<Message> DedupeScheduledMessages(List<Message> messages, out int duplicateCount)
    {
        duplicateCount = 0;
        var result = new List<Message>(messages.Count);
        // The key compares Content after resolution, and a null SenderContactId or Content counts
        // as equal to another null.
        var seen = new HashSet<(bool IsSent, DateTime MessageDate, string? SenderContactId, string? Content)>();

        foreach (var message in messages)
        {
            // Non-scheduled messages bypass the key set entirely, so they can never cause a
            // scheduled row to be dropped, or be dropped themselves.
            if (!message.IsScheduled)
            {
                result.Add(message);
                continue;
            }

            var key = (message.IsSent, message.MessageDate, message.SenderContactId, message.Content);
            // The first occurrence in input order wins, and that order is the query's ascending
            // Date.
            if (seen.Add(key))
            {
                result.Add(message);
            }
            else
            {
                duplicateCount++;
            }
        }

        return result;
    }

    /// <summary>
    /// Track statistics about the message being read (for debugging).
    /// </summary>
    private void TrackMessageStatistics(SqliteDataReader reader)
    {
        var chatId = reader.Get<long?>("ChatId");
        if (chatId == null)
        {
            IncrementStatistic("Orphaned Messages (No chat_message_join)");
        }
    }

    /// <summary>
    /// Track messages without proper parent chat join (anomaly).
    /// </summary>
    private void TrackOrphanedMessage(string messageIdentifier)
    {
        // The sample list is created on first use and is capped at MaxAnomalySamples (5) entries.
        // Later orphans are not recorded.
        if (!_report.AnomalySamples.ContainsKey("Orphaned Messages"))
        {
            _report.AnomalySamples["Orphaned Messages"] = new List<string>();
        }

        if (_report.AnomalySamples["Orphaned Messages"].Count < MaxAnomalySamples)
        {
            _report.AnomalySamples["Orphaned Messages"].Add(messageIdentifier);
        }
    }

    /// <summary>
    /// Increment a statistic counter in the extraction report.
    /// </summary>
    private void IncrementStatistic(string key)
    {
        // A missing key starts at 0, so the first increment stores 1.
        if (!_report.Statistics.ContainsKey(key))
        {
            _report.Statistics[key] = 0;
        }
        _report.Statistics[key]++;
    }

    /// <summary>
    /// Record final statistics after extraction.
    /// </summary>
    private void RecordStatistics(int totalMessages)
    {
        _report.Statistics["Messages Extracted"] = totalMessages;
    }

    /// <summary>
    /// Convert iOS nanosecond timestamp to DateTime (UTC).
    /// iOS timestamps are nanoseconds since Jan 1, 2001.
    /// </summary>
    private static DateTime ConvertFromIosTimestamp(long iosTimestamp)
    {
        // Convert nanoseconds to seconds (Mac epoch uses nanoseconds in iOS backups)
        double macEpochSeconds = iosTimestamp / 1_000_000_000.0;

        // Convert Mac epoch to Unix epoch (subtract Jan 1 2001 - Jan 1 1970)
        double unixEpochSeconds = macEpochSeconds + 978307200.0;

        // Convert to DateTime
        return DateTimeOffset.FromUnixTimeSeconds((long)unixEpochSeconds).UtcDateTime;
    }

    /// <summary>
    /// Convert Mac epoch timestamp (nanoseconds since Jan 1, 2001) to ISO 8601 string.
    /// Used for date_edited field storage.
    /// </summary>
    private static string? ConvertMacEpochToIso8601(long macEpochNanos)
    {
        // Zero and negative values give null, so DateEdited stays null even when the column held
        // 0.
        if (macEpochNanos <= 0) return null;
        double macEpochSeconds = macEpochNanos / 1_000_000_000.0;
        DateTime macDateTime = MacEpoch.AddSeconds(macEpochSeconds);
        // Milliseconds are kept, and the literal Z is correct because MacEpoch is UTC. For
        // example, 1,500,000,000 ns gives "2001-01-01T00:00:01.500Z".
        return macDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    /// <summary>
    /// Serialize edit history entries as a JSON array of objects with "text" and "date" keys.
    /// Returns null if no edit history is present.
    /// </summary>
    private static string? BuildEditHistoryJson(List<EditHistoryEntry>? editChain, bool isEdited)
    {
        // A null result means either not edited or an empty chain, so callers cannot tell the two
        // apart.
        if (!isEdited || editChain == null || editChain.Count == 0) return null;
        var entries = editChain.Select(e => new
        {
            text = e.Text,
            date = e.Date.ToString("O") // round-trip ISO 8601
        }).ToArray();
        return JsonSerializer.Serialize(entries);
    }

    /// <summary>
    /// Build the JSON payload for GroupEventData. Group rename (type 0) carries the
    /// new group name; group add/remove (type 1/2) carries the handle of the
    /// affected participant.
    /// </summary>
    private static string? ParseGroupEventData(int? groupActionType, string? groupTitle, string? otherHandle)
    {
        // Action types other than 0, 1 and 2 also give null, so only rename, add and remove
        // produce data.
        if (groupActionType is null) return null;

        return groupActionType switch
        {
            0 => JsonSerializer.Serialize(new { groupName = groupTitle }),
            1 or 2 => JsonSerializer.Serialize(new { handle = otherHandle, contactId = otherHandle }),
            _ => null
        };
    }

    /// <summary>
    /// Classify iOS message type into internal MessageType enum.
    ///
    /// Important: prefer item_type and balloon_bundle_id over text content.
    /// iOS modern group creation strips a row's `text` (including the typical "X named
    /// the conversation Y" phrase), so the text-pattern path mislabels creation events
    /// as user messages. Order the checks from authoritative to heuristic.
    /// </summary>
    private static WeltaVio.Core.Enums.MessageType ClassifyMessageType(int? itemType, int? associatedMessageType, string? text, string? balloonBundleId = null, byte[]? payloadData = null)
    {
        // 2000-3005: iOS tapback reaction rows (associated_message_type pointing at a parent).
        // Authoritative signal that this row IS a reaction, not a regular message that
        // happens to mention one in its text.
        if (associatedMessageType >= 2000 && associatedMessageType <= 3005)
            return WeltaVio.Core.Enums.MessageType.Reaction;

        // Backstop: reaction text patterns with no associated_message_type. Rare but real;
        // catches imported iOS data from older builds and some system-generated rows.
        if (associatedMessageType is null && !string.IsNullOrWhiteSpace(text) && IsTapbackTextPattern(text))
            return WeltaVio.Core.Enums.MessageType.Reaction;

        // associated_message_type 1000 = typing indicator.
        if (associatedMessageType == 1000)
            return WeltaVio.Core.Enums.MessageType.TypingIndicator;

        // item_type > 0 = iOS group event (apps, name change, member added/removed,
        // conversation creation). Catches modern iOS group creation regardless of
        // whether text was populated.
        if (itemType is not null and not 0)
            return WeltaVio.Core.Enums.MessageType.System;

        // iMessage App Framework rows: the InlinePoll extension carries poll creation or
        // vote payloads in payload_data. item_type stays 0, so without this branch the row
        // falls through to Regular and surfaces as an empty-content bubble.
        if (PollPayloadDecoder.IsPollBalloon(balloonBundleId) && payloadData != null)
        {
            // Creation is tried before vote. A payload that decodes as both is classified as
            // PollCreation.
            var creation = PollPayloadDecoder.TryDecodePollCreation(payloadData);
            if (creation != null)
                return WeltaVio.Core.Enums.MessageType.PollCreation;

            var vote = PollPayloadDecoder.TryDecodePollVote(payloadData);
            if (vote != null)
                return WeltaVio.Core.Enums.MessageType.PollVote;
        }

        // A poll balloon whose payload decodes as neither creation nor vote ends up here, as
        // Regular.
        return WeltaVio.Core.Enums.MessageType.Regular;
    }

    /// <summary>
    /// Fallback detection for tapbacks by text prefix. Kept as a backstop for rows where
    /// associated_message_type is NULL but the text still marks the row as a tapback —
    /// rare in current iOS exports but worth preserving for imported data from older builds.
    /// </summary>
    private static bool IsTapbackTextPattern(string text)
    {
        // The array is built on every call. Matching ignores case and requires the trailing space,
        // so "Loved" alone does not match.
        var tapbackPrefixes = new[]
        {
            "Loved ",
            "Liked ",
            "Disliked ",
            "Laughed at ",
            "Emphasized ",
            "Questioned ",
            "Removed a heart from ",
            "Removed a like from ",
            "Removed a dislike from ",
            "Removed a laugh from ",
            "Removed an exclamation from ",
            "Removed a question mark from "
        };

        return tapbackPrefixes.Any(prefix => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
