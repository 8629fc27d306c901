/*
 * SQL text and value encodings for storing contacts and chats in a SQLite-style schema. Booleans
 * are written as integers, and timestamps as round-trip strings. Every statement binds its
 * parameters by name with an @ prefix, so the object passed in must supply each name the text
 * uses. The contact update is keyed on @ExistingContactId rather than @ContactId, so the row being
 * changed has to be known before the update runs.
 */
namespace WeltaVio.Core.Constants;

public static class DatabaseConstants
{
    public const int BooleanTrue = 1;
    public const int BooleanFalse = 0;

    /// <summary>
    /// The .NET "O" round-trip format writes ISO 8601 with fractional seconds and offset, so values
    /// can be parsed back without loss.
    /// </summary>
    public const string DateTimeFormat = "O";

    // Contact Queries
    public const string SelectContactByIdentifierForUpsertSql = @"
        SELECT c.ContactId, ci.Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
        FROM Contacts c
        INNER JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId
        WHERE ci.Identifier = @Identifier AND c.IsDeleted = 0
        LIMIT 1;
    ";

    /// <summary>
    /// Looks a contact up by id alone, with no IsDeleted filter, so deleted rows are found too.
    /// NULL AS Identifier keeps the column list the same as the identifier-based selects, so one
    /// row mapping can read both.
    /// </summary>
    public const string SelectContactForUpsertSql = @"
        SELECT c.ContactId, NULL AS Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
        FROM Contacts c
        WHERE c.ContactId = @ContactId
        LIMIT 1;
    ";

    /// <summary>
    /// Plain insert of all eight contact columns, including CreatedAt; there is no ON CONFLICT
    /// clause, so any clash with an existing key is left to the database.
    /// </summary>
    public const string InsertContactSql = @"
        INSERT INTO Contacts
            (ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, IsAddressBook, PhotoData)
        VALUES
            (@ContactId, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @IsAddressBook, @PhotoData);
    ";

    public const string UpdateContactSql = @"
        UPDATE Contacts
        SET
            ContactId = @ContactId,
            DisplayName = @DisplayName,
            IsDeleted = @IsDeleted,
            DeletedAt = @DeletedAt,
            UpdatedAt = @UpdatedAt,
            IsAddressBook = MAX(IsAddressBook, @IsAddressBook),
            PhotoData = COALESCE(@PhotoData, PhotoData)
        WHERE ContactId = @ExistingContactId;
    ";

    /// <summary>
    /// The inner join drops contacts that have no identifier rows, and deleted contacts are
    /// filtered out. With no ORDER BY, LIMIT 1 returns whichever matching row SQLite yields first
    /// when an identifier is linked to more than one live contact.
    /// </summary>
    public const string SelectContactByIdentifierSql = @"
        SELECT c.ContactId, ci.Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
        FROM Contacts c
        INNER JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId
        WHERE ci.Identifier = @Identifier AND c.IsDeleted = 0
        LIMIT 1;
    ";

    /// <summary>
    /// The IsPrimary test sits in the LEFT JOIN's ON clause, not in WHERE, so a contact with no
    /// primary identifier is still returned, with Identifier NULL. There is no LIMIT, so several
    /// primary rows for one contact give several result rows.
    /// </summary>
    public const string SelectContactByIdSql = @"
        SELECT
            c.ContactId,
            ci.Identifier,
            c.DisplayName,
            c.IsDeleted,
            c.DeletedAt,
            c.CreatedAt,
            c.UpdatedAt,
            c.IsAddressBook,
            c.PhotoData
        FROM Contacts c
        LEFT JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId AND ci.IsPrimary = 1
        WHERE c.ContactId = @ContactId AND c.IsDeleted = 0;
    ";

    // Chat Queries
    public const string InsertChatSql = @"
        INSERT INTO Chats
            (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment, HasCustomName)
        VALUES
            (@ChatId, @DisplayName, @IsGroup, @ParticipantCount, @CreatedAt, @UpdatedAt, @LastMessageContent, @LastMessageDate, @LastMessageIsIMessage, @LastMessageType, @LastMessageServiceType, @LastMessageHasAttachment, @HasCustomName)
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
                WHEN excluded.DisplayName IS NOT NULL AND excluded.DisplayName != '' AND excluded.DisplayName != 'Unknown Conversation' AND excluded.DisplayName != 'Unknown Contact'
                THEN excluded.DisplayName
                ELSE Chats.DisplayName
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
            UpdatedAt = excluded.UpdatedAt,
            -- #2548: NULL from the chat-extraction stage means UNKNOWN, not NONE. That stage
            -- (ExtractingChatsStateHandler) builds every Conversation with LastMessage* = null
            -- because messages have not been extracted yet, so an unconditional
            -- `= excluded.LastMessageDate` WIPES the denormalized values a previous run wrote.
            -- Within one extraction that was harmless (denormalization repopulates afterwards), but a
            -- run that re-upserts chats and never reaches Extracting_Denormalization leaves them
            -- permanently NULL — the observed 2,613-chat wipe. COALESCE preserves the existing value
            -- when the incoming row carries NULL; denormalization remains the sole authority that
            -- sets real last-message values.
            LastMessageContent = COALESCE(excluded.LastMessageContent, Chats.LastMessageContent),
            LastMessageDate = COALESCE(excluded.LastMessageDate, Chats.LastMessageDate),
            LastMessageIsIMessage = COALESCE(excluded.LastMessageIsIMessage, Chats.LastMessageIsIMessage),
            LastMessageType = COALESCE(excluded.LastMessageType, Chats.LastMessageType),
            LastMessageServiceType = COALESCE(excluded.LastMessageServiceType, Chats.LastMessageServiceType),
            LastMessageHasAttachment = COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment);
    ";

    /// <summary>
    /// Reads through the vw_ChatWithDisplayName view instead of the Chats table. Its column list is
    /// the inserted chat columns minus HasCustomName.
    /// </summary>
    public const string SelectChatSql = @"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM vw_ChatWithDisplayName
        WHERE ChatId = @ChatId;
    ";
}
