using WeltaVio.Core.Models;

namespace WeltaVio.Core.Data;

/// <summary>
/// Contains all SQL statement templates for message database operations.
/// </summary>
public static class MessageDatabaseConstants
{
    // SQLite boolean representation constants
    public const int BooleanTrue = 1;
    /// <summary>
    /// Boolean columns are INTEGER, and the SQL in this class compares them against literal 1 and 0
    /// (IsDeleted = 0, IsAddressBook = 1), so bound flags must use these same two values. The
    /// constants that follow are independent copies. CacheSizeKb equals the literal -65536 written
    /// into ConnectionPragmasSql, so changing one does not change the other. A negative cache_size
    /// is read by SQLite as KiB, so 65536 KiB gives a 64 MiB cache per connection. DateTimeFormat
    /// "O" writes UTC values as yyyy-MM-ddTHH:mm:ss.fffffffZ, which lets TEXT date columns sort
    /// correctly as plain strings.
    /// </summary>
    public const int BooleanFalse = 0;

    // DateTime format constants
    public const string DateTimeFormat = "O"; // ISO 8601 format (round-trip)

    // Batch insert size constant
    public const int BatchInsertSize = 1000;

    // ============================================================================
    // SQLite PRAGMA Configuration Constants
    // ============================================================================

    /// <summary>
    /// Cache size in kilobytes (negative value = kilobytes, positive = pages).
    /// -65536 = 64MB cache.
    /// </summary>
    public const int CacheSizeKb = -65536;

    // ============================================================================
    // SQLite PRAGMA SQL
    // ============================================================================

    /// <summary>
    /// Per-connection PRAGMAs that MUST be set on EVERY opened connection because
    /// SQLite PRAGMAs are per-connection (not database-wide):
    /// - cache_size: connection-local cache allocation
    /// - temp_store: where temporary tables / sorters spill
    /// </summary>
    public const string ConnectionPragmasSql = @"
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
    ";

    /// <summary>
    /// Full PRAGMA configuration (per-connection + write-path-only).
    /// SQL string for configuring SQLite write-path performance PRAGMAs
    /// (WAL journal mode and NORMAL synchronous).
    ///
    /// PER-CONNECTION PRAGMAs (cache_size, temp_store): these are NOT database-wide;
    /// they must be set on every connection opened, so they are shared with
    /// ConnectionPragmasSql.
    /// </summary>
    public const string ConfigurePragmasSql = @"
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
    " + ConnectionPragmasSql;

    // ============================================================================
    // Schema Backfill SQL
    // ============================================================================

    /// <summary>
    /// SQL to backfill HasContact for existing chats. The `Chat_Contact` table does not exist
    /// on extraction databases built before that table was added, so this statement fails with
    /// `no such table: Chat_Contact` when run against one. Callers must check that the table
    /// exists first.
    /// Sets HasContact = 1 for chats that have at least one address book contact (IsAddressBook = 1).
    /// HasContact = 0 chats will be hidden by default in the API.
    /// </summary>
    public const string BackfillHasContactSql = @"
        UPDATE Chats
        SET HasContact = CASE
            WHEN EXISTS (
                SELECT 1
                FROM Chat_Contact cc
                JOIN Contacts ct ON cc.ContactId = ct.ContactId
                WHERE cc.ChatId = Chats.ChatId
                  AND cc.IsDeleted = 0
                  AND ct.IsDeleted = 0
                  AND ct.IsAddressBook = 1
            ) THEN 1
            ELSE 0
        END;
    ";

    /// <summary>
    /// Backfills the ServiceType column ('iMessage' / 'SMS') for messages extracted before
    /// the column existed.
    /// It was added for delegated Relay chats, where iMessage and SMS share ONE conversation
    /// and the per-message service type is the only thing telling the WebApp which network a
    /// message was sent over.
    ///
    /// Idempotent, no-op for backups that already carry service data.
    /// </summary>
    public const string BackfillServiceTypeSql = @"
        UPDATE Messages
        SET ServiceType = CASE
            WHEN IsIMessage = 1 THEN 'iMessage'
            ELSE 'SMS'
        END
        WHERE ServiceType IS NULL;
    ";

    // ============================================================================
    // FTS Index Maintenance SQL
    // ============================================================================

    /// <summary>
    /// Analyze tables after PII scrubbing to update SQLite query planner statistics.
    /// Ensures query optimizer has accurate data distribution information.
    /// Negligible overhead in PII detector workflow.
    /// </summary>
    public const string AnalyzeSql = @"
        PRAGMA analysis_limit=400;
        ANALYZE;
    ";

    /// <summary>
    /// Incremental FTS index repair - adds missing messages WITHOUT full rebuild.
    /// Use this when PII operations failed mid-stream and triggers were missed,
    /// leaving some messages unindexed. This is safe to run multiple times.
    /// Exclude: deleted messages (IsDeleted = 1), reactions (MessageType = 2).
    /// </summary>
    public const string RepairFtsIndexSql = @"
        INSERT OR IGNORE INTO Messages_fts (rowid, MessageId, Content, AttachmentNames, EditHistory)
        SELECT m.rowid, m.MessageId, m.Content,
               (SELECT GROUP_CONCAT(a.FileName, ' ')
                FROM Attachments a
                WHERE a.MessageId = m.MessageId AND a.IsDeleted = 0),
               (SELECT GROUP_CONCAT(json_extract(e.value, '$.text'), ' ') FROM json_each(m.EditHistory) e)
        FROM Messages m
        WHERE m.MessageType != 2 AND m.IsDeleted = 0
          AND m.MessageId NOT IN (SELECT MessageId FROM Messages_fts);
    ";

    /// <summary>
    /// Populates the FTS index after extraction completes.
    /// This is a one-time operation that avoids per-row trigger overhead during extraction.
    /// </summary>
    public const string PopulateFtsSql = @"
        -- Populate FTS (exclude reactions: MessageType = 2, exclude deleted messages)
        INSERT INTO Messages_fts (MessageId, Content, AttachmentNames, EditHistory)
        SELECT
            m.MessageId,
            m.Content,
            (SELECT GROUP_CONCAT(a.FileName, ' ')
             FROM Attachments a
             WHERE a.MessageId = m.MessageId AND a.IsDeleted = 0),
            (SELECT GROUP_CONCAT(json_extract(e.value, '$.text'), ' ') FROM json_each(m.EditHistory) e)
        FROM Messages m
        WHERE m.MessageType != 2 AND m.IsDeleted = 0;
    ";

    // ============================================================================
    // iOS Source Table Cleanup
    // ============================================================================

    /// <summary>
    /// SQL to drop iOS source tables to reduce database file size.
    /// After extraction, these tables are read-only reference data that can be safely dropped.
    /// </summary>
    public const string DropIosTablesSql = @"
        -- Drop tables in reverse dependency order (child tables first)
        DROP TABLE IF EXISTS ios_message_attachment_join;
        DROP TABLE IF EXISTS ios_chat_recoverable_message_join;
        DROP TABLE IF EXISTS ios_chat_message_join;
        DROP TABLE IF EXISTS ios_chat_handle_join;
        DROP TABLE IF EXISTS ios_ABMultiValue;
        DROP TABLE IF EXISTS ios_ABImage;
        DROP TABLE IF EXISTS ios_attachment;
        DROP TABLE IF EXISTS ios_message;
        DROP TABLE IF EXISTS ios_ABPerson;
        DROP TABLE IF EXISTS ios_handle;
        DROP TABLE IF EXISTS ios_chat;
    ";

    // ============================================================================
    // Data Validation SQL
    // ============================================================================

    public const string ValidateChatCountSql = @"
        SELECT
            (SELECT COUNT(*) FROM ios_chat) as SourceCount,
            (SELECT COUNT(*) FROM Chats) as ExtractedCount;
    ";

    /// <summary>
    /// Returns one row with two counts that are not expected to match exactly. SourceCount takes
    /// every ios_message row, while ExtractedCount keeps only Messages rows with IsDeleted = 0. For
    /// example, 500 source rows with 20 extracted messages marked deleted report 500 against 480.
    /// This query reads ios_message, so it has to run before DropIosTablesSql. After that drop, the
    /// table no longer exists and the statement fails instead of returning zero.
    /// </summary>
    public const string ValidateMessageCountSql = @"
        SELECT
            (SELECT COUNT(*) FROM ios_message) as SourceCount,
            (SELECT COUNT(*) FROM Messages WHERE IsDeleted = 0) as ExtractedCount;
    ";

    /// <summary>
    /// SourceCount uses COUNT(DISTINCT id), so ios_handle rows that share an id count once. For
    /// example, the same phone number appearing on two handle rows adds 1, not 2. ExtractedCount
    /// counts live Contacts rows, which the upsert lookup can merge by Identifier and which may
    /// also come from address-book data (IsAddressBook). The two numbers can therefore differ in
    /// either direction without data being lost. Like the other validation queries, this one
    /// depends on the ios_ tables still being present.
    /// </summary>
    public const string ValidateContactCountSql = @"
        SELECT
            (SELECT COUNT(DISTINCT id) FROM ios_handle) as SourceCount,
            (SELECT COUNT(*) FROM Contacts WHERE IsDeleted = 0) as ExtractedCount;
    ";

    // ============================================================================
    // Chat Insert/Upsert SQL
    // ============================================================================

    /// <summary>
    /// Upserts chat entity with optimized UPDATE logic.
    ///
    /// Updates all fields with preservation logic:
    /// - Preserves existing DisplayName if custom (HasCustomName = 1) - UNLESS the group name was removed (@NameRemoved = 1)
    /// - HasCustomName is sticky-on via MAX() and only reset by a name removal
    /// - Last-message fields keep their existing values when the incoming row carries NULL
    /// - UpdatedAt is only set on INSERT, not on UPDATE
    /// </summary>
    public const string InsertChatSql = @"
        INSERT INTO Chats
            (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment, HasContact, HasCustomName)
        VALUES
            (@ChatId, @DisplayName, @IsGroup, @ParticipantCount, @CreatedAt, @UpdatedAt, @LastMessageContent, @LastMessageDate, @LastMessageIsIMessage, @LastMessageType, @LastMessageServiceType, @LastMessageHasAttachment, @HasContact, @HasCustomName)
        ON CONFLICT(ChatId) DO UPDATE SET
            DisplayName = CASE
                -- iOS name removal: the user cleared the group name → adopt the participant
                -- fallback (honors iOS, which reverts a name-removed group to participant names).
                WHEN @NameRemoved = 1
                THEN excluded.DisplayName
                WHEN excluded.HasCustomName = 1
                THEN excluded.DisplayName
                WHEN Chats.HasCustomName = 1
                THEN Chats.DisplayName
                ELSE excluded.DisplayName
            END,
            -- A removal resets the flag to 0; otherwise the flag is sticky-on (MAX) so a fallback
            -- upsert never clears a real custom name (the #1784 guard).
            HasCustomName = CASE
                WHEN @NameRemoved = 1
                THEN 0
                ELSE MAX(Chats.HasCustomName, excluded.HasCustomName)
            END,
            IsGroup = excluded.IsGroup,
            ParticipantCount = excluded.ParticipantCount,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            -- #2548: NULL from the chat-extraction stage means UNKNOWN, not NONE. That stage
            -- has no last-message data yet, so an unconditional `= excluded.LastMessageDate` WIPES
            -- the values denormalization wrote on a previous run — permanently, for any run that
            -- re-upserts chats without reaching Extracting_Denormalization. COALESCE preserves the
            -- existing value when the incoming row carries NULL; denormalization remains the sole
            -- authority that sets real last-message values.
            LastMessageContent = COALESCE(excluded.LastMessageContent, Chats.LastMessageContent),
            LastMessageDate = COALESCE(excluded.LastMessageDate, Chats.LastMessageDate),
            LastMessageIsIMessage = COALESCE(excluded.LastMessageIsIMessage, Chats.LastMessageIsIMessage),
            LastMessageType = COALESCE(excluded.LastMessageType, Chats.LastMessageType),
            LastMessageServiceType = COALESCE(excluded.LastMessageServiceType, Chats.LastMessageServiceType),
            LastMessageHasAttachment = COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment)
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change.
            -- IsGroup never changes after insertion (chat type is immutable).
            -- Name-guard divergence (a fallback upsert against an existing custom-named row) is
            -- deliberately NOT a trigger: the CASE/MAX above no-op DisplayName + HasCustomName for
            -- that case, so re-firing the UPDATE every re-extraction is pure write churn (#1790
            -- Finding 2). A name removal flips DisplayName→fallback + HasCustomName→0, so it is a
            -- trigger ONLY until that reset has actually landed: gate it on real divergence so a
            -- removed-and-already-reset group stops re-firing a no-op UPDATE every re-extraction
            -- (#1792). A real new custom name (excluded.HasCustomName = 1) flips DisplayName.
            (@NameRemoved = 1 AND (Chats.HasCustomName = 1 OR Chats.DisplayName IS NOT excluded.DisplayName))
            OR (excluded.HasCustomName = 1 AND Chats.DisplayName IS NOT excluded.DisplayName)
            OR (Chats.HasCustomName = 0 AND Chats.DisplayName IS NOT excluded.DisplayName)
            OR (excluded.HasCustomName = 1 AND Chats.HasCustomName = 0)
            OR Chats.ParticipantCount != excluded.ParticipantCount
            -- #2548: these compare against the COALESCEd result, not raw excluded.*, to match the SET
            -- clause above. A raw comparison would report divergence for an incoming NULL against an
            -- existing value — but COALESCE leaves that column untouched, so the UPDATE would fire and
            -- change nothing: pure write churn, the exact defect #1790 Finding 2 / #1792 removed. With
            -- the COALESCE applied on both sides, a no-op re-extraction still updates ZERO rows.
            OR Chats.LastMessageContent IS NOT COALESCE(excluded.LastMessageContent, Chats.LastMessageContent)
            OR Chats.LastMessageDate IS NOT COALESCE(excluded.LastMessageDate, Chats.LastMessageDate)
            OR Chats.LastMessageType IS NOT COALESCE(excluded.LastMessageType, Chats.LastMessageType)
            OR Chats.LastMessageHasAttachment IS NOT COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment);
    ";

    // ============================================================================
    // Chat Select SQL
    // ============================================================================

    public const string SelectChatSql = @"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM Chats
        WHERE ChatId = @ChatId;
    ";

    /// <summary>
    /// Sorts by UpdatedAt, which InsertChatSql sets only when the row is first inserted and never
    /// refreshes on conflict. The order therefore reflects when each chat first entered the table,
    /// not its latest message; LastMessageDate is the column that tracks recency. The TEXT
    /// comparison is chronological only while every stored value uses the same round-trip format.
    /// This query has no paging and no filter, so it returns every chat, including ones with
    /// HasContact = 0. It does not project HasContact or HasCustomName.
    /// </summary>
    public const string SelectAllChatsSql = @"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM Chats
        ORDER BY UpdatedAt DESC;
    ";

    // ============================================================================
    // Contact Upsert SQL
    // ============================================================================

    /// <summary>
    /// Selects an existing contact for the upsert lookup.
    /// Matches by EITHER ContactId OR Identifier (phone/email) because
    /// the contact extraction can encounter the same person under different
    /// ContactIds (AddressBook uses x_coredata_id, handle uses iOS handle ROWID).
    /// </summary>
    public const string SelectContactForUpsertSql = @"
        SELECT ContactId, Identifier, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt
        FROM Contacts
        WHERE (ContactId = @ContactId OR (Identifier = @Identifier AND IsDeleted = 0))
        ORDER BY (ContactId = @ContactId) DESC
        LIMIT 1;
    ";

    /// <summary>
    /// Inserts a new contact. No ON CONFLICT needed because the caller
    /// already checked for existing records via SelectContactForUpsertSql.
    /// </summary>
    public const string InsertContactSql = @"
        INSERT INTO Contacts
            (ContactId, Identifier, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, IsAddressBook, PhotoData)
        VALUES
            (@ContactId, @Identifier, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @IsAddressBook, @PhotoData);
    ";

    /// <summary>
    /// Updates an existing contact found by ContactId OR Identifier.
    /// Uses @ExistingContactId in WHERE clause instead of ON CONFLICT
    /// because the matched record may have a different ContactId than
    /// the one being upserted.
    /// </summary>
    public const string UpdateContactSql = @"
        UPDATE Contacts
        SET
            ContactId = @ContactId,
            Identifier = @Identifier,
            DisplayName = @DisplayName,
            IsDeleted = @IsDeleted,
            DeletedAt = @DeletedAt,
            UpdatedAt = @UpdatedAt,
            IsAddressBook = MAX(IsAddressBook, @IsAddressBook),
            PhotoData = COALESCE(@PhotoData, PhotoData)
        WHERE ContactId = @ExistingContactId;
    ";

    /// <summary>
    /// ContactId is the primary key, so this returns at most one row. The query filters on
    /// IsDeleted = 0, so a soft-deleted contact reads as absent here. SelectContactForUpsertSql, by
    /// contrast, still matches a deleted row by ContactId, so that the upsert updates it instead of
    /// inserting a duplicate. IsAddressBook and PhotoData are not selected, so a contact read
    /// through this query carries neither value.
    /// </summary>
    public const string SelectContactSql = @"
        SELECT ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, Identifier
        FROM Contacts
        WHERE ContactId = @ContactId AND IsDeleted = 0;
    ";

    /// <summary>
    /// Identifier has no unique constraint in the Contacts table, so several live rows can share
    /// one phone number or email. This query has no ORDER BY or LIMIT, so every such row comes
    /// back, in no guaranteed order. A caller that wants a single match has to pick one itself.
    /// SelectContactForUpsertSql solves the same problem by preferring an exact ContactId hit and
    /// limiting the result to 1.
    /// </summary>
    public const string SelectContactByIdentifierSql = @"
        SELECT ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, Identifier
        FROM Contacts
        WHERE Identifier = @Identifier AND IsDeleted = 0;
    ";

    // ============================================================================
    // Message Insert SQL
    // Comprehensive iMessage support with extended metadata fields
    // ============================================================================

    /// <summary>
    /// Upserts message entity with optimized UPDATE logic.
    /// Includes ALL available iOS schema fields for comprehensive iMessage metadata support.
    /// UPDATE changes: uses optimized WHERE clause.
    /// Optimized WHERE clause: Only checks fields that commonly change or are critical
    /// - Trade-off: Accepts very rare field changes (ExpressiveSendStyleId, BalloonBundleId, etc.)
    ///   may not trigger updates, but these fields almost never change post-insertion
    /// Checks message content, read status, edit status, delete status and scheduled state for changes.
    /// UpdatedAt is only set on INSERT, not on UPDATE.
    /// RETURNING clause: Returns actual CreatedAt and UpdatedAt timestamps from database.
    /// This ensures the C# entity objects reflect the actual database state after upsert:
    /// - INSERT new row: CreatedAt and UpdatedAt = the inserted values
    /// - UPDATE existing row: CreatedAt and UpdatedAt = preserved original values
    /// This prevents misleading timestamps in Application Output Database and API responses.
    /// Note: Other denormalized fields (ReactionSummary, ReplyToContent, AttachmentCount, etc.)
    /// are deliberately NOT updated here. They are populated by separate processors
    /// (ReactionExtractor, ReplyLookup, AttachmentExtractor) and would be overwritten if included in UPDATE.
    /// </summary>
    public const string InsertMessageSql = @"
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

    // ============================================================================
    // Message Select SQL
    // ============================================================================

    public const string SelectMessageSql = @"
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    ";

    public const string SelectMessagesByChatSql = @"
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE ChatId = @ChatId AND IsDeleted = 0
        ORDER BY MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    ";

    public const string SearchMessagesSql = @"
        SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content, m.MessageDate, m.IsSent, m.IsIMessage, m.IsRead, m.DateRead, m.IsDeleted, m.DeletedAt, m.CreatedAt, m.UpdatedAt, m.AttributedBody, m.DecodedText, m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.IosGuid, m.ThreadOriginatorGuid, m.ThreadOriginatorPart, m.IsAudioMessage, m.MessageType, m.AttachmentCount, m.AttachmentPreview, m.ExpressiveSendStyleId, m.BalloonBundleId, m.PayloadData, m.DateEdited, m.IsEdited, m.IsUnsent, m.IsSentBySiri, m.ServiceType, m.GroupEventType, m.GroupEventData, m.ReactionSummary, m.ReplyToContent, m.ReplyToSenderName, m.ReplyToSenderContactId, m.EditHistory, m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl, m.IsScheduled, m.ScheduledSendTime, m.PollData
        FROM Messages m
        INNER JOIN Messages_fts fts ON m.MessageId = fts.MessageId
        WHERE Messages_fts MATCH @Query AND m.IsDeleted = 0
        ORDER BY m.MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    ";

    // ============================================================================
    // Attachment Insert/Upsert SQL
    // Comprehensive iMessage support with extended metadata fields
    // ============================================================================

    /// <summary>
    /// Upserts attachment entity with optimized UPDATE logic.
    /// Includes ALL available iOS schema fields for comprehensive iMessage metadata support.
    /// UPDATE changes: uses optimized WHERE clause (13 → 3 comparisons).
    /// Optimized WHERE clause: Only checks FilePath, FileSize, IsDeleted (commonly change)
    /// - Removed comparisons for MessageId, FileName, MimeType, AttachmentType
    ///   (immutable after insertion)
    /// Checks file path, size, and delete status for changes.
    /// UpdatedAt is only set on INSERT, not on UPDATE.
    /// </summary>
    public const string InsertAttachmentSql = @"
        INSERT INTO Attachments
            (AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType, Width, Height, RotatedWidth, RotatedHeight, Rotation, IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation)
        VALUES
            (@AttachmentId, @MessageId, @FilePath, @FileName, @MimeType, @FileSize, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @AttachmentType, @Width, @Height, @RotatedWidth, @RotatedHeight, @Rotation, @IsSticker, @EmojiImageShortDescription, @Uti, @IsLivePhoto, @IsLivePhotoAuto, @HasVitality, @LivePhotoVariation)
        ON CONFLICT(AttachmentId) DO UPDATE SET
            MessageId = excluded.MessageId,
            FilePath = excluded.FilePath,
            FileName = excluded.FileName,
            MimeType = excluded.MimeType,
            FileSize = excluded.FileSize,
            IsDeleted = excluded.IsDeleted,
            DeletedAt = excluded.DeletedAt,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            AttachmentType = excluded.AttachmentType,
            Width = excluded.Width,
            Height = excluded.Height,
            RotatedWidth = excluded.RotatedWidth,
            RotatedHeight = excluded.RotatedHeight,
            Rotation = excluded.Rotation,
            IsSticker = excluded.IsSticker,
            EmojiImageShortDescription = excluded.EmojiImageShortDescription,
            Uti = excluded.Uti,
            IsLivePhoto = excluded.IsLivePhoto,
            IsLivePhotoAuto = excluded.IsLivePhotoAuto,
            HasVitality = excluded.HasVitality,
            LivePhotoVariation = excluded.LivePhotoVariation
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change
            -- MessageId, FileName, MimeType, AttachmentType never change after insertion
            -- Reduces re-extraction overhead from 13 comparisons to 3 comparisons per row
            Attachments.FilePath IS NOT excluded.FilePath
            OR Attachments.FileSize != excluded.FileSize
            OR Attachments.IsDeleted != excluded.IsDeleted;
    ";

    /// <summary>
    /// Returns the live attachments of one message, in the same column order as
    /// InsertAttachmentSql. The composite (MessageId, IsDeleted) indexes cover this filter. There
    /// is no ORDER BY, so callers must not rely on any sequence among a message's attachments.
    /// Width, Height, the rotated sizes and Rotation are nullable and may be NULL, while the Live
    /// Photo flags and IsSticker are NOT NULL with default 0.
    /// </summary>
    public const string SelectAttachmentsByMessageSql = @"
        SELECT AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType, Width, Height, RotatedWidth, RotatedHeight, Rotation, IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    ";

    /// <summary>
    /// Returns only the dimension fields for one attachment. AttachmentId is the primary key, so at
    /// most one row comes back. Unlike the per-message and bulk reads, this query applies no
    /// IsDeleted filter, so a soft-deleted attachment still returns its sizes. Any of the five size
    /// and rotation columns can be NULL when the source had no value for them.
    /// </summary>
    public const string SelectAttachmentByIdSql = @"
        SELECT AttachmentId, Width, Height, RotatedWidth, RotatedHeight, Rotation
        FROM Attachments
        WHERE AttachmentId = @AttachmentId";

    /// <summary>
    /// Reads the complete attachment row by key, in the same column order as InsertAttachmentSql.
    /// The primary key already caps the result at one row, so LIMIT 1 does not change it. As with
    /// SelectAttachmentByIdSql, soft-deleted attachments are returned, and the caller has to check
    /// IsDeleted itself if that matters.
    /// </summary>
    public const string SelectAttachmentFullByIdSql = @"
        SELECT AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize,
               IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType,
               Width, Height, RotatedWidth, RotatedHeight, Rotation,
               IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE AttachmentId = @AttachmentId
        LIMIT 1";

    /// <summary>
    /// Reads the dimension fields of every live attachment in one pass, with no paging and no ORDER
    /// BY. The result grows with the whole Attachments table, so a caller should consume it row by
    /// row rather than assume a small set. Width, Height and the rotation columns may be NULL for
    /// attachments that have no recorded size.
    /// </summary>
    public const string SelectAttachmentDimensionsSql = @"
        SELECT AttachmentId, Width, Height, RotatedWidth, RotatedHeight, Rotation
        FROM Attachments
        WHERE IsDeleted = 0";

    /// <summary>
    /// Returns FilePath together with the four Live Photo columns for every live attachment, with
    /// no paging and no ORDER BY. Those four columns are NOT NULL with default 0, so each row
    /// carries an integer for every marker even when the source gave none.
    /// </summary>
    public const string SelectAttachmentLivePhotoMarkersSql = @"
        SELECT AttachmentId, FilePath, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE IsDeleted = 0";

    // ============================================================================
    // Chat_Contact Join Table SQL
    // ============================================================================

    public const string InsertChatContactSql = @"
        INSERT INTO Chat_Contact (ChatId, ContactId, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
        VALUES (@ChatId, @ContactId, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt)
        ON CONFLICT (ChatId, ContactId) DO NOTHING";

    /// <summary>
    /// Lists the live participants of a chat. Both the Chat_Contact link and the Contacts row must
    /// have IsDeleted = 0. The (ChatId, ContactId) primary key on Chat_Contact means each contact
    /// appears at most once per chat, and its leading ChatId column serves this filter. Unlike
    /// SelectPhotoContactIdForChatSql and the chat-list view, this query pulls the PhotoData blob
    /// inline for every participant, so a large group brings back every stored photo at once.
    /// Identifier is not selected.
    /// </summary>
    public const string SelectContactsForChatSql = @"
        SELECT c.ContactId, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
        FROM Chat_Contact cc
        INNER JOIN Contacts c ON cc.ContactId = c.ContactId
        WHERE cc.ChatId = @ChatId AND cc.IsDeleted = 0 AND c.IsDeleted = 0";

    /// <summary>
    /// Resolves the ContactId of the 1:1 avatar photo for a chat (Person from ABPerson).
    /// Selects the ContactId only — the client fetches the BYTES on demand from
    /// GET /api/media/contact-photo/{chatId}.
    ///
    /// Excludes group chats and deleted contacts. Projecting ContactId keeps the subquery's
    /// `ct.PhotoData IS NOT NULL` guard as the has-a-photo test while never pulling the blob
    /// into the result set. The vw_ChatWithDisplayName view runs this once per chat row, so
    /// carrying the blob here multiplied the page bloat by page size.
    /// </summary>
    public const string SelectPhotoContactIdForChatSql = @"
        SELECT ct.ContactId
        FROM Chats c
        JOIN Chat_Contact cc ON cc.ChatId = c.ChatId
        JOIN Contacts ct ON cc.ContactId = ct.ContactId
        WHERE c.ChatId = @ChatId
          AND c.IsGroup = 0
          AND cc.IsDeleted = 0
          AND ct.IsDeleted = 0
          AND ct.PhotoData IS NOT NULL
        LIMIT 1";

    // ============================================================================
    // Deletion Audit Table SQL
    // ============================================================================

    public const string InsertDeletionAuditSql = @"
        INSERT INTO deletion_audit (AuditId, MessageId, Operation, DetectedAt, DeviceUdid)
        VALUES (@AuditId, @MessageId, @Operation, @DetectedAt, @DeviceUdid)";

    /// <summary>
    /// Returns every audit entry for one message, newest first. AuditId is the only key, so one
    /// message can collect many entries, for example one per detection run. InsertDeletionAuditSql
    /// has no ON CONFLICT clause, so reusing an AuditId makes that insert fail. DetectedAt is TEXT
    /// and sorts as a string, which gives chronological order only while all values share the
    /// round-trip format from DateTimeFormat.
    /// </summary>
    public const string SelectDeletionAuditByMessageSql = @"
        SELECT AuditId, MessageId, Operation, DetectedAt, DeviceUdid
        FROM deletion_audit
        WHERE MessageId = @MessageId
        ORDER BY DetectedAt DESC";

    // ============================================================================
    // Schema Creation
    // ============================================================================

    public static readonly string CreateSchemaSQL = @"
        CREATE TABLE IF NOT EXISTS Chats (
            ChatId TEXT PRIMARY KEY NOT NULL,
            DisplayName TEXT NOT NULL,
            IsGroup INTEGER NOT NULL DEFAULT 0,
            ParticipantCount INTEGER NOT NULL DEFAULT 1,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            LastMessageContent TEXT,
            LastMessageDate TEXT,
            LastMessageIsIMessage INTEGER,
            LastMessageType INTEGER,
            LastMessageServiceType TEXT,
            LastMessageHasAttachment INTEGER,
            HasContact INTEGER NOT NULL DEFAULT 0,
            HasCustomName INTEGER NOT NULL DEFAULT 0
        );
    
        DROP INDEX IF EXISTS idx_chats_deleted;
        DROP INDEX IF EXISTS idx_chats_last_message_date;
        CREATE INDEX IF NOT EXISTS idx_chats_last_message_date ON Chats(LastMessageDate DESC);
    
        CREATE TABLE IF NOT EXISTS Contacts (
            ContactId TEXT PRIMARY KEY NOT NULL,
            Identifier TEXT,
            DisplayName TEXT,
            IsDeleted INTEGER NOT NULL DEFAULT 0,
            DeletedAt TEXT,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            IsAddressBook INTEGER NOT NULL DEFAULT 0,
            PhotoData BLOB
        );
    
        CREATE INDEX IF NOT EXISTS idx_contacts_deleted ON Contacts(IsDeleted);
    
        CREATE TABLE IF NOT EXISTS ContactIdentifiers (
            Identifier TEXT PRIMARY KEY,
            ContactId TEXT NOT NULL,
            IdentifierType TEXT NOT NULL,
            IsPrimary INTEGER NOT NULL DEFAULT 0,
            DeviceUdid TEXT NOT NULL,
            CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            FOREIGN KEY (ContactId) REFERENCES Contacts(ContactId)
        );
    
        CREATE INDEX IF NOT EXISTS idx_contact_identifiers_contactid ON ContactIdentifiers(ContactId);
    
        CREATE TABLE IF NOT EXISTS Chat_Contact (
            ChatId TEXT NOT NULL,
            ContactId TEXT NOT NULL,
            IsDeleted INTEGER NOT NULL DEFAULT 0,
            DeletedAt TEXT,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            PRIMARY KEY (ChatId, ContactId),
            FOREIGN KEY (ChatId) REFERENCES Chats(ChatId),
            FOREIGN KEY (ContactId) REFERENCES Contacts(ContactId)
        );
    
        CREATE INDEX IF NOT EXISTS idx_chat_contact_contact ON Chat_Contact(ContactId);
        CREATE INDEX IF NOT EXISTS idx_chat_contact_deleted ON Chat_Contact(IsDeleted);
    
        CREATE TABLE IF NOT EXISTS Messages (
            MessageId TEXT PRIMARY KEY NOT NULL,
            ChatId TEXT NOT NULL,
            SenderContactId TEXT,
            Content TEXT,
            MessageDate TEXT NOT NULL,
            IsSent INTEGER NOT NULL DEFAULT 0,
            IsIMessage INTEGER NOT NULL DEFAULT 0,
            IsRead INTEGER NOT NULL DEFAULT 0,
            DateRead TEXT,
            IsDeleted INTEGER NOT NULL DEFAULT 0,
            DeletedAt TEXT,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            AttributedBody BLOB,
            AssociatedMessageGuid TEXT,
            AssociatedMessageType INTEGER,
            ReplyToGuid TEXT,
            IosGuid TEXT,
            ThreadOriginatorGuid TEXT,
            ThreadOriginatorPart TEXT,
            IsAudioMessage INTEGER NOT NULL DEFAULT 0,
            MessageType INTEGER NOT NULL DEFAULT 0,
            AttachmentCount INTEGER NOT NULL DEFAULT 0,
            AttachmentPreview TEXT,
            ExpressiveSendStyleId TEXT,
            BalloonBundleId TEXT,
            PayloadData BLOB,
            DateEdited TEXT,
            IsEdited INTEGER NOT NULL DEFAULT 0,
            IsUnsent INTEGER NOT NULL DEFAULT 0,
            EditHistory TEXT,
            IsSentBySiri INTEGER NOT NULL DEFAULT 0,
            ReactionSummary TEXT,
            ReactionSenderSummary TEXT,
            ServiceType TEXT,
            ReplyToContent TEXT,
            ReplyToSenderName TEXT,
            ReplyToSenderContactId TEXT,
            ReplyToMessageDate TEXT,
            GroupEventType INTEGER,
            GroupEventData TEXT,
            LinkPreviewTitle TEXT,
            LinkPreviewDescription TEXT,
            LinkPreviewSiteName TEXT,
            LinkPreviewImageUrl TEXT,
            IsScheduled INTEGER NOT NULL DEFAULT 0,
            ScheduledSendTime TEXT,
            PollData TEXT,
            DecodedText TEXT NOT NULL DEFAULT '',
            FOREIGN KEY (ChatId) REFERENCES Chats(ChatId),
            FOREIGN KEY (SenderContactId) REFERENCES Contacts(ContactId)
        );
    
        CREATE INDEX IF NOT EXISTS idx_messages_chat ON Messages(ChatId, MessageDate DESC);
        CREATE INDEX IF NOT EXISTS idx_messages_sender ON Messages(SenderContactId);
        CREATE INDEX IF NOT EXISTS idx_messages_date ON Messages(MessageDate DESC);
        CREATE INDEX IF NOT EXISTS idx_messages_deleted ON Messages(IsDeleted);

        -- Optimized index for chat summaries query (window function performance)
        -- Covers: WHERE IsDeleted = 0, PARTITION BY ChatId, ORDER BY MessageDate DESC
        CREATE INDEX IF NOT EXISTS idx_messages_deleted_chat_date ON Messages(IsDeleted, ChatId, MessageDate DESC) WHERE IsDeleted = 0;

        -- Index for finding reactions by original message
        CREATE INDEX IF NOT EXISTS idx_messages_associated_message ON Messages(AssociatedMessageGuid) WHERE AssociatedMessageGuid IS NOT NULL;

        -- Genmoji (AMT 2007) reaction lookup: the pill query resolves the parent GUID through a
        -- non-sargable CASE, so this partial index bounds the scan to the rare Genmoji rows.
        CREATE INDEX IF NOT EXISTS idx_messages_genmoji ON Messages(AssociatedMessageType)
        WHERE AssociatedMessageType = 2007 AND IsDeleted = 0;

        -- Index for finding replies by parent message
        CREATE INDEX IF NOT EXISTS idx_messages_reply_to ON Messages(ReplyToGuid) WHERE ReplyToGuid IS NOT NULL;

        -- Index for iOS GUID lookups (critical for reaction/reply resolution)
        CREATE UNIQUE INDEX IF NOT EXISTS idx_messages_ios_guid ON Messages(IosGuid) WHERE IosGuid IS NOT NULL;

        -- Index for reply thread reconstruction
        CREATE INDEX IF NOT EXISTS idx_messages_thread_originator ON Messages(ThreadOriginatorGuid) WHERE ThreadOriginatorGuid IS NOT NULL;

        -- Partial index for filtering message types (reactions, system events)
        CREATE INDEX IF NOT EXISTS idx_messages_type ON Messages(MessageType) WHERE MessageType != 0;

        -- Index for service type filtering
        CREATE INDEX IF NOT EXISTS idx_messages_service ON Messages(ServiceType);

        -- Index for edited message queries
        CREATE INDEX IF NOT EXISTS idx_messages_edited ON Messages(DateEdited) WHERE DateEdited IS NOT NULL;

        -- Index for group event queries
        CREATE INDEX IF NOT EXISTS idx_messages_group_event ON Messages(GroupEventType) WHERE GroupEventType IS NOT NULL;

        -- Covering index for reaction aggregation
        CREATE INDEX IF NOT EXISTS idx_messages_iosguid_notdeleted
        ON Messages(IosGuid, IsDeleted) WHERE IosGuid IS NOT NULL AND IsDeleted = 0;

        -- Covering index for reply preview optimization
        CREATE INDEX IF NOT EXISTS idx_messages_threadoriginator_notdeleted
        ON Messages(ThreadOriginatorGuid, IsDeleted) WHERE ThreadOriginatorGuid IS NOT NULL AND IsDeleted = 0;

        -- Enhanced chat list optimization
        CREATE INDEX IF NOT EXISTS idx_messages_chatid_date_notdeleted
        ON Messages(ChatId, MessageDate DESC, IsDeleted) WHERE IsDeleted = 0;

        -- Partial index for iOS 18+ 'Send Later' scheduled messages
        CREATE INDEX IF NOT EXISTS idx_messages_scheduled ON Messages(ScheduledSendTime) WHERE IsScheduled = 1;
    
        CREATE TABLE IF NOT EXISTS Attachments (
            AttachmentId TEXT PRIMARY KEY NOT NULL,
            MessageId TEXT NOT NULL,
            FilePath TEXT NOT NULL,
            FileName TEXT,
            MimeType TEXT,
            FileSize INTEGER NOT NULL DEFAULT 0,
            IsDeleted INTEGER NOT NULL DEFAULT 0,
            DeletedAt TEXT,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            AttachmentType INTEGER NOT NULL DEFAULT 0,
            Width INTEGER,
            Height INTEGER,
            RotatedWidth INTEGER,
            RotatedHeight INTEGER,
            Rotation INTEGER,
            IsSticker INTEGER NOT NULL DEFAULT 0,
            EmojiImageShortDescription TEXT,
            Uti TEXT,
            IsLivePhoto INTEGER NOT NULL DEFAULT 0,
            IsLivePhotoAuto INTEGER NOT NULL DEFAULT 0,
            HasVitality INTEGER NOT NULL DEFAULT 0,
            LivePhotoVariation INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (MessageId) REFERENCES Messages(MessageId)
        );
    
        CREATE INDEX IF NOT EXISTS idx_attachments_message ON Attachments(MessageId);
        CREATE INDEX IF NOT EXISTS idx_attachments_deleted ON Attachments(IsDeleted);

        -- Composite index for PopulateAttachmentCountAsync (prevents O(M × A) scan)
        CREATE INDEX IF NOT EXISTS idx_attachments_messageid_isdeleted ON Attachments(MessageId, IsDeleted);

        -- Partial index for attachment classification
        CREATE INDEX IF NOT EXISTS idx_attachments_type ON Attachments(AttachmentType) WHERE AttachmentType != 0;

        -- Covering index for attachment aggregation
        CREATE INDEX IF NOT EXISTS idx_attachments_messageid_notdeleted
        ON Attachments(MessageId, IsDeleted) WHERE IsDeleted = 0;
    
        CREATE TABLE IF NOT EXISTS deletion_audit (
            AuditId TEXT PRIMARY KEY NOT NULL,
            MessageId TEXT NOT NULL,
            Operation TEXT NOT NULL,
            DetectedAt TEXT NOT NULL,
            DeviceUdid TEXT
        );
    
        CREATE INDEX IF NOT EXISTS idx_deletion_audit_message ON deletion_audit(MessageId);
        CREATE INDEX IF NOT EXISTS idx_deletion_audit_detected ON deletion_audit(DetectedAt DESC);
    
        -- Full-text search virtual table for messages (with attachment names and edit history)
        -- NOTE: FTS table is created empty during database initialization.
        -- It is populated ONE TIME after extraction completes (see PopulateFtsSql constant).
        -- FTS triggers are created AFTER extraction to enable incremental updates during normal operation.
        CREATE VIRTUAL TABLE IF NOT EXISTS Messages_fts USING fts5(
            MessageId UNINDEXED,
            Content,
            AttachmentNames,
            EditHistory,
            tokenize='unicode61'
        );
    
        CREATE TABLE IF NOT EXISTS MessageIntegrity (
            MessageId TEXT PRIMARY KEY NOT NULL REFERENCES Messages(MessageId),
            ChatId TEXT NOT NULL,
            IosGuid TEXT,
            Resolution TEXT NOT NULL,
            LayoutFingerprint TEXT,
            DiagnosticNotes TEXT,
            DiscoveredAt TEXT NOT NULL
        );
    
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_ChatId ON MessageIntegrity(ChatId);
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_Resolution ON MessageIntegrity(Resolution);
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_LayoutFingerprint ON MessageIntegrity(LayoutFingerprint);
    
        CREATE TABLE IF NOT EXISTS ChatIntegrity (
            ChatId TEXT PRIMARY KEY NOT NULL REFERENCES Chats(ChatId),
            IosSourceCount INTEGER NOT NULL DEFAULT 0,
            ExtractedCount INTEGER NOT NULL DEFAULT 0,
            ResolvedCount INTEGER NOT NULL DEFAULT 0,
            UnresolvedCount INTEGER NOT NULL DEFAULT 0,
            PlaceholderOnlyCount INTEGER NOT NULL DEFAULT 0,
            BundleContentCount INTEGER NOT NULL DEFAULT 0,
            FilteredReactionCount INTEGER NOT NULL DEFAULT 0,
            FilteredReplyCount INTEGER NOT NULL DEFAULT 0,
            IntegrityStatus TEXT NOT NULL,
            LastAuditedAt TEXT NOT NULL
        );
    
        CREATE INDEX IF NOT EXISTS ix_ChatIntegrity_Status ON ChatIntegrity(IntegrityStatus);
    
        CREATE TABLE IF NOT EXISTS Backups (
            BackupId TEXT PRIMARY KEY NOT NULL,
            DeviceUdid TEXT NOT NULL,
            Medium INTEGER NOT NULL DEFAULT 0,
            StartTime TEXT NOT NULL,
            EndTime TEXT NOT NULL,
            Success INTEGER NOT NULL DEFAULT 0,
            BackupType INTEGER NOT NULL DEFAULT 0,
            ErrorMessage TEXT,
            BackupPath TEXT,
            BackupSizeBytes INTEGER NOT NULL DEFAULT 0,
            FilesBackedUp INTEGER NOT NULL DEFAULT 0,
            WasStorageOptimized INTEGER NOT NULL DEFAULT 0,
            UnoptimizedSizeBytes INTEGER NOT NULL DEFAULT 0,
            ActualSizeBytes INTEGER NOT NULL DEFAULT 0,
            MidBackupBytesSaved INTEGER NOT NULL DEFAULT 0,
            MidBackupFilesStubbed INTEGER NOT NULL DEFAULT 0,
            SweepBytesSaved INTEGER NOT NULL DEFAULT 0,
            SweepFilesStubbed INTEGER NOT NULL DEFAULT 0,
            HighWaterMarkBytes INTEGER NOT NULL DEFAULT 0,
            ExtractionDbSizeBytes INTEGER NOT NULL DEFAULT 0,
            RestingFootprintBytes INTEGER NOT NULL DEFAULT 0,
            MessageCount INTEGER NOT NULL DEFAULT 0,
            AttachmentCount INTEGER NOT NULL DEFAULT 0,
            PreparingDurationSeconds REAL,
            BackupThroughputBytesPerSec REAL,
            BytesReceived INTEGER NOT NULL DEFAULT 0,
            WireBytesReceived INTEGER NOT NULL DEFAULT 0,
            WireBytesWritten INTEGER NOT NULL DEFAULT 0,
            WireFilesReceived INTEGER NOT NULL DEFAULT 0,
            DomainBreakdownJson TEXT,
            CreatedAtUtc TEXT NOT NULL
        );
    
        CREATE INDEX IF NOT EXISTS idx_backups_start ON Backups(StartTime DESC, CreatedAtUtc DESC);
        CREATE INDEX IF NOT EXISTS idx_backups_medium_type ON Backups(Medium, BackupType, Success);
    
        -- vw_ChatWithDisplayName: One row per chat with resolved display name
        -- Updated for simplified contact model (ContactId = ABPerson.ROWID)
        DROP VIEW IF EXISTS vw_ChatWithDisplayName;
        CREATE VIEW vw_ChatWithDisplayName AS
        SELECT
            c.ChatId,
            CASE
                WHEN c.IsGroup = 0 THEN COALESCE(
                    -- First try: Contact DisplayName
                    (SELECT ct.DisplayName
                     FROM Chat_Contact cc
                     JOIN Contacts ct ON cc.ContactId = ct.ContactId
                     WHERE cc.ChatId = c.ChatId
                       AND cc.IsDeleted = 0
                       AND ct.IsDeleted = 0
                       AND ct.DisplayName IS NOT NULL
                       AND TRIM(ct.DisplayName) != ''
                     LIMIT 1),
                    -- Second try: Primary identifier from ContactIdentifiers
                    (SELECT ci.Identifier
                     FROM Chat_Contact cc
                     JOIN ContactIdentifiers ci ON cc.ContactId = ci.ContactId
                     WHERE cc.ChatId = c.ChatId
                       AND cc.IsDeleted = 0
                       AND ci.IsPrimary = 1
                     LIMIT 1),
                    -- Third try: Any identifier from ContactIdentifiers
                    (SELECT ci.Identifier
                     FROM Chat_Contact cc
                     JOIN ContactIdentifiers ci ON cc.ContactId = ci.ContactId
                     WHERE cc.ChatId = c.ChatId
                       AND cc.IsDeleted = 0
                     LIMIT 1),
                    -- Fourth try: Legacy Contacts.Identifier (for backward compatibility)
                    (SELECT ct.Identifier
                     FROM Chat_Contact cc
                     JOIN Contacts ct ON cc.ContactId = ct.ContactId
                     WHERE cc.ChatId = c.ChatId
                       AND cc.IsDeleted = 0
                       AND ct.IsDeleted = 0
                       AND ct.Identifier IS NOT NULL
                     LIMIT 1),
                    -- Final fallback: Chat's own DisplayName
                    c.DisplayName)
                ELSE c.DisplayName
            END AS DisplayName,
            c.IsGroup, c.ParticipantCount,
            c.CreatedAt, c.UpdatedAt,
            c.LastMessageContent, c.LastMessageDate, c.LastMessageIsIMessage,
            c.LastMessageType, c.LastMessageServiceType, c.LastMessageHasAttachment,
            c.HasContact,
            (SELECT COUNT(*) FROM Messages m WHERE m.ChatId = c.ChatId AND m.IsDeleted = 0) AS MessageCount,
            -- #2544: these columns are TEXT compared lexicographically, and the keyset cursor binds
            -- round-trip ISO. A seeded SPACE-form date would sort before every 'T' form and lose a
            -- row per page seam, so the fallback is restamped into the same shape it is compared to.
            COALESCE(c.LastMessageDate,
                     (SELECT strftime('%Y-%m-%dT%H:%M:%f0000Z', MAX(m.MessageDate))
                      FROM Messages m
                      WHERE m.ChatId = c.ChatId AND m.MessageType NOT IN (2, 3))) AS AnyMessageDate,
            -- #2530: the CONTACT ID of the 1:1 avatar photo, never the photo BYTES. Selecting
            -- ct.PhotoData here made every chat-list page carry the BLOBs inline (measured: 98.8% of a
            -- 201-row page — 2.6 MB from 28 rows). Projecting ContactId instead keeps the subquery's
            -- `ct.PhotoData IS NOT NULL` guard as the has-a-photo test while reading only the id, so
            -- the blob page is never materialized into the result set. Clients render the photo on
            -- demand from GET /api/media/contact-photo/{chatId}.
            CASE
                WHEN c.IsGroup = 0 THEN (
                    SELECT ct.ContactId
                    FROM Chat_Contact cc
                    JOIN Contacts ct ON cc.ContactId = ct.ContactId
                    WHERE cc.ChatId = c.ChatId
                      AND cc.IsDeleted = 0
                      AND ct.IsDeleted = 0
                      AND ct.PhotoData IS NOT NULL
                    LIMIT 1)
                ELSE NULL
            END AS PhotoContactId
        FROM Chats c;
    
        -- vw_MessageDisplay: Message display data with sender name (excludes deleted/unsent for normal app use)
        DROP VIEW IF EXISTS vw_MessageDisplay;
        CREATE VIEW vw_MessageDisplay AS
        SELECT
            m.MessageId, m.ChatId, m.Content, m.MessageDate, m.IsSent,
            m.MessageType, m.ServiceType, m.AttachmentCount, m.ReactionSummary,
            -- #2564: rides alongside ReactionSummary so the Display projection can tell the WebApp
            -- which of a message's tapbacks the owner sent.
            m.ReactionSenderSummary,
            m.IsEdited, m.ReplyToContent, m.ReplyToSenderName, m.IsAudioMessage,
            m.AttachmentPreview, m.ExpressiveSendStyleId, m.IsIMessage,
            m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.AttributedBody,
            m.DecodedText,
            m.IsRead, m.IsDeleted, m.DeletedAt, m.IsUnsent, m.ReplyToMessageDate,
            -- #2546: the sender's contact ID (already the join key below, so no new join and no extra
            -- row cost). WebApp clients receive this INSTEAD of the SenderPhotoData blob and resolve the
            -- avatar once per contact via GET /api/media/sender-photo/{contactId}. Column name matches
            -- the C# property exactly (.claude/rules/sql-column-names-match-properties.md).
            m.SenderContactId,
            ct.DisplayName AS SenderName,
            ct.PhotoData AS SenderPhotoData,
            m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl,
            m.IsScheduled, m.ScheduledSendTime,
            m.BalloonBundleId,
            m.PayloadData,
            m.PollData,
            m.IosGuid
        FROM Messages m
        LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
        WHERE m.IsDeleted = 0 AND m.IsUnsent = 0;
    
        -- vw_MessageDisplayAll: Message display data including deleted/unsent (for export use)
        DROP VIEW IF EXISTS vw_MessageDisplayAll;
        CREATE VIEW vw_MessageDisplayAll AS
        SELECT
            m.MessageId, m.ChatId, m.Content, m.MessageDate, m.IsSent,
            m.MessageType, m.ServiceType, m.AttachmentCount, m.ReactionSummary,
            -- #2564: kept in lockstep with vw_MessageDisplay above (same reason as SenderContactId).
            m.ReactionSenderSummary,
            m.IsEdited, m.ReplyToContent, m.ReplyToSenderName, m.IsAudioMessage,
            m.AttachmentPreview, m.ExpressiveSendStyleId, m.IsIMessage,
            m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.AttributedBody,
            m.DecodedText,
            m.IsRead, m.IsDeleted, m.DeletedAt, m.IsUnsent, m.ReplyToMessageDate,
            -- #2546: kept in lockstep with vw_MessageDisplay above — the Display projection reads the
            -- same column list from either view, so an omission here would make the export path's
            -- SenderContactId silently null.
            m.SenderContactId,
            ct.DisplayName AS SenderName,
            ct.PhotoData AS SenderPhotoData,
            m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl,
            m.IsScheduled, m.ScheduledSendTime,
            m.BalloonBundleId,
            m.PayloadData,
            m.PollData,
            m.IosGuid
        FROM Messages m
        LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId;
    
        -- vw_MessageSummary: Message summary data with sender name
        -- DROP + CREATE so schema updates to the view body propagate on existing databases.
        DROP VIEW IF EXISTS vw_MessageSummary;
        CREATE VIEW vw_MessageSummary AS
        SELECT
            m.MessageId, m.ChatId, m.Content, m.MessageDate, m.IsSent, m.MessageType,
            ct.DisplayName AS SenderName
        FROM Messages m
        LEFT JOIN Contacts ct ON m.SenderContactId = ct.ContactId
        WHERE m.IsDeleted = 0 AND m.IsUnsent = 0;
    ";

    /// <summary>
    /// SQL to backfill the denormalized Last* fields on Chats from the latest non-reaction,
    /// non-deleted message. Columns use the truthful union of LastMessageIsIMessage /
    /// LastMessageContent — same convention as the per-chat upsert in
    /// AttachmentPreviewSql.UpdateChatDenormalizedFieldsSql and the vw_ChatWithDisplayName
    /// fallback. The CASE form is shared so backfill can never drift from the incremental path.
    ///
    /// Run once per extraction (after dedup) as a safety net for historical/legacy chat IDs that
    /// the per-message denormalization pass may have skipped. Idempotent.
    /// </summary>
    public static readonly string BackfillDenormalizationSql = @"
        UPDATE Chats
        SET
            LastMessageContent = (
                SELECT " + AttachmentPreviewSql.PreviewCaseExpression("Messages", true, "[No content]") + @"
                FROM Messages
                WHERE Messages.ChatId = Chats.ChatId
                  AND Messages.IsDeleted = 0
                  AND Messages.MessageType NOT IN (2, 3)
                ORDER BY Messages.MessageDate DESC
                LIMIT 1
            ),
            LastMessageDate = (
                SELECT MessageDate
                FROM Messages
                WHERE Messages.ChatId = Chats.ChatId
                  AND Messages.IsDeleted = 0
                  AND Messages.MessageType NOT IN (2, 3)
                ORDER BY Messages.MessageDate DESC
                LIMIT 1
            ),
            LastMessageIsIMessage = (
                SELECT IsIMessage
                FROM Messages
                WHERE Messages.ChatId = Chats.ChatId
                  AND Messages.IsDeleted = 0
                  AND Messages.MessageType NOT IN (2, 3)
                ORDER BY Messages.MessageDate DESC
                LIMIT 1
            )
        -- Any chat with messages, not just one with LIVE messages: a chat whose every message was
        -- deleted must have its preview CLEARED, and skipping it leaves the deleted text on display.
        WHERE ChatId IN (SELECT DISTINCT ChatId FROM Messages);
    ";

}
