using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Data;

/// <summary>
/// Compares the live SQLite schema against the expected table declarations
/// and reports any column drift.
/// </summary>
public static class SchemaDriftDetector
{
    /// <summary>
    /// Inline DDL fragments describing the expected tables.
    /// Each fragment contributes one table definition; column ordering inside the table
    /// declaration does not matter for detection.
    /// </summary>
    private static readonly string[] TableSchemaFragments =
    {
        """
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
    """,
        """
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
    """,
        """
        CREATE TABLE IF NOT EXISTS ContactIdentifiers (
            Identifier TEXT PRIMARY KEY,
            ContactId TEXT NOT NULL,
            IdentifierType TEXT NOT NULL,
            IsPrimary INTEGER NOT NULL DEFAULT 0,
            DeviceUdid TEXT NOT NULL,
            CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
            FOREIGN KEY (ContactId) REFERENCES Contacts(ContactId)
        );
    """,
        """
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
    """,
        """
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
    """,
        """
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
    """,
        """
        CREATE TABLE IF NOT EXISTS deletion_audit (
            AuditId TEXT PRIMARY KEY NOT NULL,
            MessageId TEXT NOT NULL,
            Operation TEXT NOT NULL,
            DetectedAt TEXT NOT NULL,
            DeviceUdid TEXT
        );
    """,
        """
        CREATE TABLE IF NOT EXISTS MessageIntegrity (
            MessageId TEXT PRIMARY KEY NOT NULL REFERENCES Messages(MessageId),
            ChatId TEXT NOT NULL,
            IosGuid TEXT,
            Resolution TEXT NOT NULL,
            LayoutFingerprint TEXT,
            DiagnosticNotes TEXT,
            DiscoveredAt TEXT NOT NULL
        );
    """,
        """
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
    """,
    };

    /// <summary>
    /// Leading words that mark a table-level constraint entry rather than a column.
    /// ParseCreateTable drops any entry whose first token matches one of them, ignoring case, so a
    /// column whose name is one of these words would not be expected.
    /// </summary>
    private static readonly string[] ConstraintKeywords =
    {
        "PRIMARY",
        "FOREIGN",
        "UNIQUE",
        "CHECK",
        "CONSTRAINT",
    };

    /// <summary>
    /// Matches the header up to and including the opening parenthesis, so the last character of the
    /// match is that parenthesis. The name group accepts only a bare identifier, so a header with a
    /// quoted table name does not match and ParseCreateTable throws.
    /// </summary>
    private static readonly Regex CreateTableHeaderRegex = new(
        @"CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Built once from the fields above. Static initialisers run in textual order, so this
    /// declaration must stay below TableSchemaFragments, ConstraintKeywords and the regex, or they
    /// would still be null when BuildExpectedSchema runs. A parse failure here surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly IReadOnlyDictionary<
        string,
        IReadOnlySet<string>
    > ExpectedSchema = BuildExpectedSchema();

    /// <summary>
    /// Returns NoDrift when every expected table that exists has exactly the expected column names.
    /// Otherwise it returns one Drifted result whose Detail joins the per-table descriptions with
    /// "; ". For example, a live Chats table that lacks HasCustomName and has an extra Foo column
    /// gives "Chats (missing: HasCustomName; unexpected: Foo)". The connection must already be
    /// open; it is used here but not closed.
    /// </summary>
    public static async Task<SchemaDriftResult> DetectAsync(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var driftedTables = new List<string>();

        foreach (var (table, expectedColumns) in ExpectedSchema)
        {
            var actualColumns = await ReadActualColumnsAsync(connection, table);
            if (actualColumns.Count == 0)
            {
                // Table missing entirely; nothing to compare.
                continue;
            }

            // Both sets use OrdinalIgnoreCase, so a column that differs only in letter case, such
            // as chatid versus ChatId, is not counted as drift in either direction.
            var missing = expectedColumns.Where(c => !actualColumns.Contains(c)).ToList();
            var unexpected = actualColumns.Where(c => !expectedColumns.Contains(c)).ToList();
            if (missing.Count > 0 || unexpected.Count > 0)
            {
                driftedTables.Add(DescribeTableDrift(table, missing, unexpected));
            }
        }

        return driftedTables.Count == 0
            ? SchemaDriftResult.NoDrift
            : SchemaDriftResult.Drifted(string.Join("; ", driftedTables));
    }

    private static async Task<IReadOnlySet<string>> ReadActualColumnsAsync(
        SqliteConnection connection,
        string table
    )
    {
        // table_info returns nothing for missing tables, which is the cleanest "is the
        // table even there" signal SQLite gives us short of hitting sqlite_master.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info(@table);";
        command.Parameters.AddWithValue("@table", table);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    /// <summary>
    /// Formats one table's entry as "Table (missing: a, b; unexpected: c)" and leaves out whichever
    /// list is empty. DetectAsync calls it only when at least one list is non-empty, so the
    /// parentheses are never empty in its output.
    /// </summary>
    private static string DescribeTableDrift(
        string table,
        IReadOnlyList<string> missing,
        IReadOnlyList<string> unexpected
    )
    {
        var sb = new System.Text.StringBuilder(table);
        sb.Append(" (");
        var parts = new List<string>();
        if (missing.Count > 0)
        {
            parts.Add($"missing: {string.Join(", ", missing)}");
        }
        if (unexpected.Count > 0)
        {
            parts.Add($"unexpected: {string.Join(", ", unexpected)}");
        }
        sb.Append(string.Join("; ", parts));
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Keys ignore case. If two fragments declared the same table name, the later fragment's
    /// columns would replace the earlier ones.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<string>> BuildExpectedSchema()
    {
        var dict = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var fragment in TableSchemaFragments)
        {
            var (name, columns) = ParseCreateTable(fragment);
            dict[name] = columns;
        }
        return dict;
    }

    /// <summary>
    /// Returns the declared table name and the set of its column names, found by taking the leading
    /// word of each top-level body entry.
    /// </summary>
    private static (string Name, IReadOnlySet<string> Columns) ParseCreateTable(string fragment)
    {
        var header = CreateTableHeaderRegex.Match(fragment);
        if (!header.Success)
        {
            throw new InvalidOperationException(
                "AppSchemas fragment did not match the expected 'CREATE TABLE [IF NOT EXISTS] <name> ('"
                    + " shape. Update SchemaDriftDetector parsing if the schema declaration style changed."
            );
        }

        var tableName = header.Groups["name"].Value;
        // For "CREATE TABLE IF NOT EXISTS Chats (", the match ends on the parenthesis, so Index +
        // Length - 1 points at it and the extracted body starts one character later.
        var openParen = header.Index + header.Length - 1;
        var body = ExtractBalancedParenContent(fragment, openParen);
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in SplitTopLevel(body))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            // Splitting on whitespace and '(' isolates the leading word. "PRIMARY KEY (ChatId,
            // ContactId)" gives PRIMARY and is skipped, while "MessageId TEXT PRIMARY KEY NOT NULL
            // REFERENCES Messages(MessageId)" gives MessageId and is kept.
            var firstToken = trimmed.Split(
                new[] { ' ', '\t', '\r', '\n', '(' },
                StringSplitOptions.RemoveEmptyEntries
            )[0];
            if (ConstraintKeywords.Contains(firstToken, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            columns.Add(firstToken);
        }

        return (tableName, columns);
    }

    /// <summary>
    /// Starts on the opening parenthesis, so depth becomes 1 at once. Nested pairs such as
    /// Messages(MessageId) raise and lower it again, and the first return to 0 yields the text
    /// strictly between the outer pair. Throws if the text ends first.
    /// </summary>
    private static string ExtractBalancedParenContent(string text, int openIndex)
    {
        var depth = 0;
        for (var i = openIndex; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '(')
            {
                depth++;
            }
            else if (ch == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return text.Substring(openIndex + 1, i - openIndex - 1);
                }
            }
        }
        throw new InvalidOperationException(
            "Unbalanced parentheses in CREATE TABLE fragment."
        );
    }

    /// <summary>
    /// Yields each comma-separated entry in a CREATE TABLE body, skipping commas that appear
    /// inside nested parentheses (e.g. PRIMARY KEY (ChatId, ContactId)).
    /// </summary>
    private static IEnumerable<string> SplitTopLevel(string body)
    {
        // A comma ends an entry only when depth is 0, that is, outside every nested pair. The
        // iterator is lazy and runs only as ParseCreateTable enumerates it.
        var depth = 0;
        var start = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var ch = body[i];
            switch (ch)
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
                case ',' when depth == 0:
                    yield return body.Substring(start, i - start);
                    start = i + 1;
                    break;
            }
        }
        // The text after the last top-level comma is always yielded. A body with no commas
        // therefore yields one entry, and an empty body yields one empty string, which
        // ParseCreateTable skips after trimming.
        yield return body.Substring(start);
    }
}
