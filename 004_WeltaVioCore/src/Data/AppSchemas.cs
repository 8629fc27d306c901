namespace WeltaVio.Core.Data;

/// <summary>
/// All CREATE TABLE / CREATE INDEX SQL for app-owned tables (the <c>.db</c> and <c>.server.db</c>
/// files). 
/// </summary>
public static class AppSchemas
{
    // =========================================================================
    // APP-OWNED TABLES (SchemaVersion 12+)
    // These tables live in the .db file and contain all app business data.
    // =========================================================================

    /// <summary>
    /// SQL to create the Chats table for app-owned chat data.
    /// </summary>
    public const string CreateChatsTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the Chats table.
    /// </summary>
    public const string CreateChatsIndexesSql = @"
        DROP INDEX IF EXISTS idx_chats_deleted;
        DROP INDEX IF EXISTS idx_chats_last_message_date;
        CREATE INDEX IF NOT EXISTS idx_chats_last_message_date ON Chats(LastMessageDate DESC);
    ";

    /// <summary>
    /// SQL to create the Contacts table for app-owned contact data.
    /// </summary>
    public const string CreateContactsTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create index for the Contacts table.
    /// </summary>
    public const string CreateContactsIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_contacts_deleted ON Contacts(IsDeleted);
    ";

    /// <summary>
    /// SQL to create the ContactIdentifiers table for multi-identifier contact resolution.
    /// Each row represents a unique identifier (phone/email) belonging to a contact.
    /// Added in v3.13.0 to fix fragmented conversations.
    /// </summary>
    public const string CreateContactIdentifiersTableSql = @"
        CREATE TABLE IF NOT EXISTS ContactIdentifiers (
            Identifier TEXT PRIMARY KEY,
            ContactId TEXT NOT NULL,
            IdentifierType TEXT NOT NULL,
            IsPrimary INTEGER NOT NULL DEFAULT 0,
            DeviceUdid TEXT NOT NULL,
            CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            FOREIGN KEY (ContactId) REFERENCES Contacts(ContactId)
        );
    ";

    /// <summary>
    /// SQL to create indexes for the ContactIdentifiers table.
    /// </summary>
    public const string CreateContactIdentifiersIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_contact_identifiers_contactid ON ContactIdentifiers(ContactId);
    ";

    /// <summary>
    /// SQL to create the Chat_Contact junction table.
    /// </summary>
    public const string CreateChatContactTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the Chat_Contact junction table.
    /// </summary>
    public const string CreateChatContactIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_chat_contact_contact ON Chat_Contact(ContactId);
        CREATE INDEX IF NOT EXISTS idx_chat_contact_deleted ON Chat_Contact(IsDeleted);
    ";

    /// <summary>
    /// SQL to create the Messages table for app-owned message data.
    /// </summary>
    public const string CreateMessagesTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the Messages table.
    /// </summary>
    public const string CreateMessagesIndexesSql = @"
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
    ";

    /// <summary>
    /// SQL to create the Attachments table for app-owned attachment data.
    /// </summary>
    public const string CreateAttachmentsTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the Attachments table.
    /// </summary>
    public const string CreateAttachmentsIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_attachments_message ON Attachments(MessageId);
        CREATE INDEX IF NOT EXISTS idx_attachments_deleted ON Attachments(IsDeleted);

        -- Composite index for PopulateAttachmentCountAsync (prevents O(M × A) scan)
        CREATE INDEX IF NOT EXISTS idx_attachments_messageid_isdeleted ON Attachments(MessageId, IsDeleted);

        -- Partial index for attachment classification
        CREATE INDEX IF NOT EXISTS idx_attachments_type ON Attachments(AttachmentType) WHERE AttachmentType != 0;

        -- Covering index for attachment aggregation
        CREATE INDEX IF NOT EXISTS idx_attachments_messageid_notdeleted
        ON Attachments(MessageId, IsDeleted) WHERE IsDeleted = 0;
    ";

    /// <summary>
    /// SQL to create the deletion_audit table for tracking deleted messages during incremental merges.
    /// </summary>
    public const string CreateDeletionAuditTableSql = @"
        CREATE TABLE IF NOT EXISTS deletion_audit (
            AuditId TEXT PRIMARY KEY NOT NULL,
            MessageId TEXT NOT NULL,
            Operation TEXT NOT NULL,
            DetectedAt TEXT NOT NULL,
            DeviceUdid TEXT
        );
    ";

    /// <summary>
    /// SQL to create indexes for the deletion_audit table.
    /// </summary>
    public const string CreateDeletionAuditIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_deletion_audit_message ON deletion_audit(MessageId);
        CREATE INDEX IF NOT EXISTS idx_deletion_audit_detected ON deletion_audit(DetectedAt DESC);
    ";

    /// <summary>
    /// SQL to create the Messages_fts FTS5 virtual table only (in .server.db).
    /// Used by CreateServerTablesAsync.
    /// </summary>
    public const string CreateMessagesFtsTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create the vw_ChatWithDisplayName view (in .server.db only).
    /// Updated for simplified contact model: ContactId = ABPerson.ROWID
    /// </summary>
    public const string CreateChatWithDisplayNameViewSql = @"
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
    ";

    /// <summary>
    /// SQL to create the vw_MessageDisplay view (in .server.db only).
    /// </summary>
    public const string CreateMessageDisplayViewSql = @"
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
    ";

    /// <summary>
    /// SQL to create the vw_MessageDisplayAll view (in .server.db only).
    /// </summary>
    public const string CreateMessageDisplayAllViewSql = @"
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
    ";

    /// <summary>
    /// SQL to create the vw_MessageSummary view (in .server.db only).
    /// </summary>
    public const string CreateMessageSummaryViewSql = @"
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
    /// SQL to create the MessageIntegrity table.
    /// </summary>
    public const string CreateMessageIntegrityTableSql = @"
        CREATE TABLE IF NOT EXISTS MessageIntegrity (
            MessageId TEXT PRIMARY KEY NOT NULL REFERENCES Messages(MessageId),
            ChatId TEXT NOT NULL,
            IosGuid TEXT,
            Resolution TEXT NOT NULL,
            LayoutFingerprint TEXT,
            DiagnosticNotes TEXT,
            DiscoveredAt TEXT NOT NULL
        );
    ";

    /// <summary>
    /// SQL to create indexes for the MessageIntegrity table.
    /// </summary>
    public const string CreateMessageIntegrityIndexesSql = @"
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_ChatId ON MessageIntegrity(ChatId);
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_Resolution ON MessageIntegrity(Resolution);
        CREATE INDEX IF NOT EXISTS ix_MessageIntegrity_LayoutFingerprint ON MessageIntegrity(LayoutFingerprint);
    ";

    /// <summary>
    /// SQL to create the ChatIntegrity table.
    /// </summary>
    public const string CreateChatIntegrityTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the ChatIntegrity table.
    /// </summary>
    public const string CreateChatIntegrityIndexesSql = @"
        CREATE INDEX IF NOT EXISTS ix_ChatIntegrity_Status ON ChatIntegrity(IntegrityStatus);
    ";

    #region Backup Key Performance Metrics

    /// <summary>
    /// SQL to create the Backups table (in .server.db only).
    /// Stores per-backup key performance metrics for Overview Metrics tab display.
    /// </summary>
    public const string CreateBackupsTableSql = @"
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
    ";

    /// <summary>
    /// SQL to create indexes for the Backups table.
    /// </summary>
    public const string CreateBackupsIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_backups_start ON Backups(StartTime DESC, CreatedAtUtc DESC);
        CREATE INDEX IF NOT EXISTS idx_backups_medium_type ON Backups(Medium, BackupType, Success);
    ";

    /// <summary>
    /// SQL to create the BackupStateTimings table (in .server.db only).
    /// Stores per-(backup, StateName) timing data for Lifetime tracking and state-based backup estimation.
    /// BackupId is the primary linking key; Medium + BackupType are denormalized for fast efficiency lookups.
    /// </summary>
    public const string CreateBackupStateTimingsTableSql = @"
        CREATE TABLE IF NOT EXISTS BackupStateTimings (
            BackupStateTimingId INTEGER PRIMARY KEY AUTOINCREMENT,
            BackupId TEXT NOT NULL,
            StateName TEXT NOT NULL,
            OperationKind TEXT NOT NULL,
            DurationSeconds INTEGER NOT NULL DEFAULT 0,
            RowsProcessed INTEGER NULL,
            StartedAtUtc TEXT NULL,
            EndedAtUtc TEXT NULL,
            VisitCount INTEGER NOT NULL DEFAULT 1,
            Medium INTEGER NOT NULL DEFAULT 0,
            BackupType INTEGER NOT NULL DEFAULT 0,
            CreatedAtUtc TEXT NOT NULL,
            FOREIGN KEY (BackupId) REFERENCES Backups(BackupId) ON DELETE CASCADE
        );
    ";

    /// <summary>
    /// SQL to create indexes for the BackupStateTimings table.
    /// Composite index on (Medium, BackupType, StateName) for prior-state lookups, plus BackupId for cascade deletion.
    /// </summary>
    public const string CreateBackupStateTimingsIndexesSql = @"
        CREATE INDEX IF NOT EXISTS idx_statetimings_prior ON BackupStateTimings(Medium, BackupType, StateName);
        CREATE INDEX IF NOT EXISTS idx_statetimings_backup ON BackupStateTimings(BackupId);
    ";

    #endregion


}
