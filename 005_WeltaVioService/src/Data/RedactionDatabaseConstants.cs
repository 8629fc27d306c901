using System;

namespace WeltaVio.Service.Data;

public static class RedactionDatabaseConstants
{
    public const int BooleanTrue = 1;
    public const int BooleanFalse = 0;
    /// <summary>
    /// This is the .NET round-trip specifier, which keeps full fractional precision and the offset.
    /// When every stored value uses the same offset, text order equals time order, and the ORDER BY
    /// clauses on created_at and last_active_at compare these strings as text.
    /// </summary>
    public const string DateTimeFormat = "O";

    /// <summary>
    /// A negative cache_size is read as KiB, so -65536 asks for 64 MiB of page cache. WAL lets
    /// readers proceed while a writer commits, and temp_store MEMORY keeps temporary tables in RAM.
    /// foreign_keys is a per-connection setting, so this script must run on every new connection or
    /// the FOREIGN KEY and ON DELETE CASCADE clauses are ignored.
    /// </summary>
    public const string ConfigurePragmasSql = @"
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
        PRAGMA foreign_keys = ON;
    ";

    /// <summary>
    /// Drops always_mask_chat_dismissals and always_mask_strings on every run, deleting their rows.
    /// Everything else uses IF NOT EXISTS, so re-running keeps existing tables and data but never
    /// adds new columns to a table that already exists. The auto-redact applied and dismissal
    /// tables cascade on delete of their string, while the view children do not cascade.
    /// </summary>
    public const string CreateSchemaSQL = @"
        DROP TABLE IF EXISTS always_mask_chat_dismissals;
        DROP TABLE IF EXISTS always_mask_strings;

        CREATE TABLE IF NOT EXISTS redaction_views (
            view_id TEXT PRIMARY KEY NOT NULL,
            chat_id TEXT NOT NULL,
            name TEXT,
            derived_from_view_id TEXT,
            last_exported_at TEXT,
            last_exported_bates_range TEXT,
            last_active_at TEXT,
            archived INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_archived
            ON redaction_views(chat_id, archived);

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_last_active
            ON redaction_views(chat_id, last_active_at);

        CREATE TABLE IF NOT EXISTS redaction_view_export_snapshots (
            snapshot_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            export_id TEXT NOT NULL,
            bates_range TEXT,
            snapshot_json TEXT NOT NULL,
            pdf_sha256 TEXT,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_view
            ON redaction_view_export_snapshots(view_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_export
            ON redaction_view_export_snapshots(export_id);

        CREATE TABLE IF NOT EXISTS redaction_rules (
            rule_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            pattern TEXT NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 0,
            enabled INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rules_view_enabled
            ON redaction_rules(view_id, enabled);

        CREATE TABLE IF NOT EXISTS redaction_rule_exceptions (
            exception_id TEXT PRIMARY KEY NOT NULL,
            rule_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            FOREIGN KEY (rule_id) REFERENCES redaction_rules(rule_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_rule
            ON redaction_rule_exceptions(rule_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_message
            ON redaction_rule_exceptions(message_id);

        CREATE TABLE IF NOT EXISTS redaction_manual_spans (
            span_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_manual_spans_view_message
            ON redaction_manual_spans(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_whole_messages (
            whole_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_whole_messages_view_message
            ON redaction_whole_messages(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_strings (
            string_id TEXT PRIMARY KEY NOT NULL,
            encrypted_pattern BLOB NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_applied (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            applied_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_applied_chat
            ON redaction_auto_redact_applied(chat_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_dismissals (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            dismissed_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_dismissals_chat
            ON redaction_auto_redact_dismissals(chat_id);
    ";

    /// <summary>
    /// view_id is the primary key, so this yields at most one row. Archived views are still
    /// returned because there is no archived filter.
    /// </summary>
    public const string SelectViewByIdSql = @"
        SELECT
            view_id AS ViewId,
            chat_id AS ChatId,
            name AS Name,
            derived_from_view_id AS DerivedFromViewId,
            last_exported_at AS LastExportedAt,
            last_exported_bates_range AS LastExportedBatesRange,
            last_active_at AS LastActiveAt,
            archived AS Archived,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_views
        WHERE view_id = @ViewId
    ";

    public const string SelectViewsByChatSql = @"
        SELECT
            view_id AS ViewId,
            chat_id AS ChatId,
            name AS Name,
            derived_from_view_id AS DerivedFromViewId,
            last_exported_at AS LastExportedAt,
            last_exported_bates_range AS LastExportedBatesRange,
            last_active_at AS LastActiveAt,
            archived AS Archived,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_views
        WHERE chat_id = @ChatId AND (@IncludeArchived = 1 OR archived = 0)
        ORDER BY created_at ASC
    ";

    /// <summary>
    /// The default view is the unarchived view whose name is NULL. LIMIT 1 without ORDER BY leaves
    /// it to SQLite which row comes back if several match.
    /// </summary>
    public const string SelectDefaultViewSql = @"
        SELECT
            view_id AS ViewId,
            chat_id AS ChatId,
            name AS Name,
            derived_from_view_id AS DerivedFromViewId,
            last_exported_at AS LastExportedAt,
            last_exported_bates_range AS LastExportedBatesRange,
            last_active_at AS LastActiveAt,
            archived AS Archived,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_views
        WHERE chat_id = @ChatId AND name IS NULL AND archived = 0
        LIMIT 1
    ";

    /// <summary>
    /// Views with a NULL last_active_at are never candidates. A chat whose views have never been
    /// marked active therefore returns no row even when it has views.
    /// </summary>
    public const string SelectMostRecentlyUsedViewSql = @"
        SELECT
            view_id AS ViewId,
            chat_id AS ChatId,
            name AS Name,
            derived_from_view_id AS DerivedFromViewId,
            last_exported_at AS LastExportedAt,
            last_exported_bates_range AS LastExportedBatesRange,
            last_active_at AS LastActiveAt,
            archived AS Archived,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_views
        WHERE chat_id = @ChatId
          AND archived = 0
          AND last_active_at IS NOT NULL
        ORDER BY last_active_at DESC
        LIMIT 1
    ";

    public const string InsertViewSql = @"
        INSERT INTO redaction_views (
            view_id, chat_id, name, derived_from_view_id,
            last_exported_at, last_exported_bates_range, last_active_at, archived,
            created_at, updated_at
        ) VALUES (
            @ViewId, @ChatId, @Name, @DerivedFromViewId,
            @LastExportedAt, @LastExportedBatesRange, @LastActiveAt, @Archived,
            @CreatedAt, @UpdatedAt
        )
    ";

    public const string UpdateViewNameSql = @"
        UPDATE redaction_views
        SET name = @Name, updated_at = @UpdatedAt
        WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Bumps updated_at along with the flag, and unarchiving a NULL-named view brings it back into
    /// SelectDefaultViewSql.
    /// </summary>
    public const string UpdateViewArchivedSql = @"
        UPDATE redaction_views
        SET archived = @Archived, updated_at = @UpdatedAt
        WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Records the latest export on the view itself, while each individual export is kept as a row
    /// in redaction_view_export_snapshots.
    /// </summary>
    public const string UpdateViewLastExportedSql = @"
        UPDATE redaction_views
        SET last_exported_at = @LastExportedAt,
            last_exported_bates_range = @LastExportedBatesRange,
            updated_at = @UpdatedAt
        WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Touches only last_active_at and leaves updated_at alone, so marking a view active does not
    /// count as an edit. The index on (chat_id, last_active_at) supports
    /// SelectMostRecentlyUsedViewSql.
    /// </summary>
    public const string UpdateViewLastActiveSql = @"
        UPDATE redaction_views
        SET last_active_at = @LastActiveAt
        WHERE view_id = @ViewId
    ";

    /// <summary>
    /// With foreign keys enforced, this fails while any rule, manual span, whole-message row or
    /// snapshot still references the view. Those rows must be removed first with the per-view
    /// delete statements below.
    /// </summary>
    public const string DeleteViewSql = @"
        DELETE FROM redaction_views WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Finds rules through redaction_rules, so it must run before DeleteRulesByViewSql. Afterwards
    /// the subquery matches nothing, and exceptions would be left referencing rules that the
    /// foreign key keeps from being deleted.
    /// </summary>
    public const string DeleteRuleExceptionsByViewSql = @"
        DELETE FROM redaction_rule_exceptions
        WHERE rule_id IN (SELECT rule_id FROM redaction_rules WHERE view_id = @ViewId)
    ";

    /// <summary>
    /// Run this only after DeleteRuleExceptionsByViewSql has removed the exceptions that point at
    /// these rules.
    /// </summary>
    public const string DeleteRulesByViewSql = @"
        DELETE FROM redaction_rules WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Manual spans reference the view directly, so this has no ordering need among the child
    /// deletes, only ahead of DeleteViewSql.
    /// </summary>
    public const string DeleteManualSpansByViewSql = @"
        DELETE FROM redaction_manual_spans WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Whole-message rows reference only the view, so like manual spans they just need to go before
    /// DeleteViewSql.
    /// </summary>
    public const string DeleteWholeMessagesByViewSql = @"
        DELETE FROM redaction_whole_messages WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Snapshots reference the view, so this also has to precede DeleteViewSql.
    /// </summary>
    public const string DeleteSnapshotsByViewSql = @"
        DELETE FROM redaction_view_export_snapshots WHERE view_id = @ViewId
    ";

    /// <summary>
    /// Looks a rule up by its primary key, so this yields at most one row.
    /// </summary>
    public const string SelectRuleByIdSql = @"
        SELECT
            rule_id AS RuleId,
            view_id AS ViewId,
            pattern AS Pattern,
            whole_word AS WholeWord,
            case_insensitive AS CaseInsensitive,
            enabled AS Enabled,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_rules
        WHERE rule_id = @RuleId
    ";

    /// <summary>
    /// Returns disabled rules too, oldest first by created_at text, so any filtering on Enabled
    /// happens in the caller.
    /// </summary>
    public const string SelectRulesByViewSql = @"
        SELECT
            rule_id AS RuleId,
            view_id AS ViewId,
            pattern AS Pattern,
            whole_word AS WholeWord,
            case_insensitive AS CaseInsensitive,
            enabled AS Enabled,
            created_at AS CreatedAt,
            updated_at AS UpdatedAt
        FROM redaction_rules
        WHERE view_id = @ViewId
        ORDER BY created_at ASC
    ";

    /// <summary>
    /// All columns are supplied, so the column defaults for whole_word, case_insensitive and
    /// enabled never apply here.
    /// </summary>
    public const string InsertRuleSql = @"
        INSERT INTO redaction_rules (
            rule_id, view_id, pattern, whole_word, case_insensitive,
            enabled, created_at, updated_at
        ) VALUES (
            @RuleId, @ViewId, @Pattern, @WholeWord, @CaseInsensitive,
            @Enabled, @CreatedAt, @UpdatedAt
        )
    ";

    /// <summary>
    /// Toggles a rule in place and bumps updated_at, keeping its exceptions.
    /// </summary>
    public const string UpdateRuleEnabledSql = @"
        UPDATE redaction_rules
        SET enabled = @Enabled, updated_at = @UpdatedAt
        WHERE rule_id = @RuleId
    ";

    /// <summary>
    /// Under enforced foreign keys, the exceptions of this rule must be deleted before the rule
    /// itself.
    /// </summary>
    public const string DeleteRuleSql = @"
        DELETE FROM redaction_rules WHERE rule_id = @RuleId
    ";

    /// <summary>
    /// No constraint checks span_start against span_end, and message_id is free TEXT with no
    /// foreign key.
    /// </summary>
    public const string InsertRuleExceptionSql = @"
        INSERT INTO redaction_rule_exceptions (
            exception_id, rule_id, message_id, span_start, span_end
        ) VALUES (
            @ExceptionId, @RuleId, @MessageId, @SpanStart, @SpanEnd
        )
    ";

    /// <summary>
    /// Has no ORDER BY, so the row order is whatever SQLite produces.
    /// </summary>
    public const string SelectRuleExceptionsSql = @"
        SELECT
            exception_id AS ExceptionId,
            rule_id AS RuleId,
            message_id AS MessageId,
            span_start AS SpanStart,
            span_end AS SpanEnd
        FROM redaction_rule_exceptions
        WHERE rule_id = @RuleId
    ";

    /// <summary>
    /// Deletes by primary key, so it removes at most one exception.
    /// </summary>
    public const string DeleteRuleExceptionSql = @"
        DELETE FROM redaction_rule_exceptions WHERE exception_id = @ExceptionId
    ";

    /// <summary>
    /// Returns at most one row, keyed by exception_id.
    /// </summary>
    public const string SelectRuleExceptionByIdSql = @"
        SELECT
            exception_id AS ExceptionId,
            rule_id AS RuleId,
            message_id AS MessageId,
            span_start AS SpanStart,
            span_end AS SpanEnd
        FROM redaction_rule_exceptions
        WHERE exception_id = @ExceptionId
    ";

    /// <summary>
    /// message_id is TEXT, so ordering is textual. For example, "10" sorts before "9", and spans
    /// within one message follow span_start numerically.
    /// </summary>
    public const string SelectAllManualSpansForViewSql = @"
        SELECT
            span_id AS SpanId,
            view_id AS ViewId,
            message_id AS MessageId,
            span_start AS SpanStart,
            span_end AS SpanEnd,
            created_at AS CreatedAt
        FROM redaction_manual_spans
        WHERE view_id = @ViewId
        ORDER BY message_id ASC, span_start ASC
    ";

    /// <summary>
    /// Ordered by message_id as text, with the same textual ordering as
    /// SelectAllManualSpansForViewSql.
    /// </summary>
    public const string SelectAllWholeMessagesForViewSql = @"
        SELECT
            whole_id AS WholeId,
            view_id AS ViewId,
            message_id AS MessageId,
            created_at AS CreatedAt
        FROM redaction_whole_messages
        WHERE view_id = @ViewId
        ORDER BY message_id ASC
    ";

    /// <summary>
    /// There is no uniqueness on the view, message and range, so inserting an identical span twice
    /// stores two rows.
    /// </summary>
    public const string InsertManualSpanSql = @"
        INSERT INTO redaction_manual_spans (
            span_id, view_id, message_id, span_start, span_end, created_at
        ) VALUES (
            @SpanId, @ViewId, @MessageId, @SpanStart, @SpanEnd, @CreatedAt
        )
    ";

    /// <summary>
    /// Deletes by primary key, so it removes at most one span.
    /// </summary>
    public const string DeleteManualSpanSql = @"
        DELETE FROM redaction_manual_spans WHERE span_id = @SpanId
    ";

    /// <summary>Single manual span by id.</summary>
    public const string SelectManualSpanByIdSql = @"
        SELECT
            span_id AS SpanId,
            view_id AS ViewId,
            message_id AS MessageId,
            span_start AS SpanStart,
            span_end AS SpanEnd,
            created_at AS CreatedAt
        FROM redaction_manual_spans
        WHERE span_id = @SpanId
    ";

    /// <summary>
    /// The (view_id, message_id) index is not unique, so marking the same message twice yields two
    /// rows.
    /// </summary>
    public const string InsertWholeMessageSql = @"
        INSERT INTO redaction_whole_messages (
            whole_id, view_id, message_id, created_at
        ) VALUES (
            @WholeId, @ViewId, @MessageId, @CreatedAt
        )
    ";

    /// <summary>
    /// Deletes a single whole-message row by its primary key.
    /// </summary>
    public const string DeleteWholeMessageSql = @"
        DELETE FROM redaction_whole_messages WHERE whole_id = @WholeId
    ";

    /// <summary>Single whole-message redaction by id.</summary>
    public const string SelectWholeMessageByIdSql = @"
        SELECT
            whole_id AS WholeId,
            view_id AS ViewId,
            message_id AS MessageId,
            created_at AS CreatedAt
        FROM redaction_whole_messages
        WHERE whole_id = @WholeId
    ";

    public const string InsertExportSnapshotSql = @"
        INSERT INTO redaction_view_export_snapshots (
            snapshot_id, view_id, export_id, bates_range,
            snapshot_json, pdf_sha256, created_at
        ) VALUES (
            @SnapshotId, @ViewId, @ExportId, @BatesRange,
            @SnapshotJson, @PdfSha256, @CreatedAt
        )
    ";

    /// <summary>
    /// Deletes a single snapshot by its primary key.
    /// </summary>
    public const string DeleteExportSnapshotSql = @"
        DELETE FROM redaction_view_export_snapshots WHERE snapshot_id = @SnapshotId
    ";

    /// <summary>
    /// Returns the snapshots of one view, newest first by created_at text.
    /// </summary>
    public const string SelectSnapshotsByViewSql = @"
        SELECT
            snapshot_id AS SnapshotId,
            view_id AS ViewId,
            export_id AS ExportId,
            bates_range AS BatesRange,
            snapshot_json AS SnapshotJson,
            pdf_sha256 AS PdfSha256,
            created_at AS CreatedAt
        FROM redaction_view_export_snapshots
        WHERE view_id = @ViewId
        ORDER BY created_at DESC
    ";

    /// <summary>
    /// Reads every auto-redact string with no chat filter, oldest first. The pattern comes back as
    /// the stored BLOB bytes.
    /// </summary>
    public const string SelectAutoRedactsSql = @"
        SELECT
            string_id AS StringId,
            encrypted_pattern AS EncryptedPattern,
            whole_word AS WholeWord,
            case_insensitive AS CaseInsensitive,
            created_at AS CreatedAt
        FROM redaction_auto_redact_strings
        ORDER BY created_at ASC
    ";

    /// <summary>
    /// The caller supplies case_insensitive explicitly, so the DEFAULT 1 on that column does not
    /// apply.
    /// </summary>
    public const string InsertAutoRedactSql = @"
        INSERT INTO redaction_auto_redact_strings (
            string_id, encrypted_pattern, whole_word, case_insensitive, created_at
        ) VALUES (
            @StringId, @EncryptedPattern, @WholeWord, @CaseInsensitive, @CreatedAt
        )
    ";

    /// <summary>
    /// Leaves created_at unchanged, so an edited string keeps its place in SelectAutoRedactsSql.
    /// </summary>
    public const string UpdateAutoRedactSql = @"
        UPDATE redaction_auto_redact_strings
        SET encrypted_pattern = @EncryptedPattern,
            whole_word = @WholeWord,
            case_insensitive = @CaseInsensitive
        WHERE string_id = @StringId
    ";

    /// <summary>
    /// With foreign keys on, ON DELETE CASCADE also removes the applied and dismissal rows for this
    /// string in every chat.
    /// </summary>
    public const string DeleteAutoRedactSql = @"
        DELETE FROM redaction_auto_redact_strings WHERE string_id = @StringId
    ";

    /// <summary>
    /// Empties the global list and, through the cascades, every chat's applied and dismissal rows
    /// as well.
    /// </summary>
    public const string DeleteAllAutoRedactsSql = @"
        DELETE FROM redaction_auto_redact_strings
    ";

    /// <summary>
    /// INSERT OR REPLACE on the (chat_id, string_id) key keeps a single row per pair. Applying the
    /// same string to the same chat twice leaves one row carrying the later applied_at. Under
    /// enforced foreign keys, an unknown string_id is rejected.
    /// </summary>
    public const string InsertAutoRedactAppliedSql = @"
        INSERT OR REPLACE INTO redaction_auto_redact_applied (
            chat_id, string_id, applied_at
        ) VALUES (
            @ChatId, @StringId, @AppliedAt
        )
    ";

    /// <summary>
    /// Served by the chat_id index, and returns one row per string applied in the chat.
    /// </summary>
    public const string SelectAutoRedactAppliedForChatSql = @"
        SELECT
            chat_id AS ChatId,
            string_id AS StringId,
            applied_at AS AppliedAt
        FROM redaction_auto_redact_applied
        WHERE chat_id = @ChatId
    ";

    /// <summary>
    /// Removes only the one chat's record, leaving the string and any other chats untouched.
    /// </summary>
    public const string DeleteAutoRedactAppliedSql = @"
        DELETE FROM redaction_auto_redact_applied
        WHERE chat_id = @ChatId AND string_id = @StringId
    ";

    /// <summary>
    /// Uses the same replace-on-key rule as the applied table, so dismissing again only refreshes
    /// dismissed_at.
    /// </summary>
    public const string InsertAutoRedactDismissalSql = @"
        INSERT OR REPLACE INTO redaction_auto_redact_dismissals (
            chat_id, string_id, dismissed_at
        ) VALUES (
            @ChatId, @StringId, @DismissedAt
        )
    ";

    /// <summary>
    /// Lists the dismissals of one chat through the chat_id index, with no ORDER BY.
    /// </summary>
    public const string SelectAutoRedactDismissalsForChatSql = @"
        SELECT
            chat_id AS ChatId,
            string_id AS StringId,
            dismissed_at AS DismissedAt
        FROM redaction_auto_redact_dismissals
        WHERE chat_id = @ChatId
    ";

    /// <summary>
    /// Undoes a single dismissal for one chat and string pair.
    /// </summary>
    public const string DeleteAutoRedactDismissalSql = @"
        DELETE FROM redaction_auto_redact_dismissals
        WHERE chat_id = @ChatId AND string_id = @StringId
    ";
}
