/*
 * Mirrors an iOS message database and address-book databases into ios_-prefixed tables of an open
 * SQLite connection, then checks row counts against already-extracted tables. CopyIosTablesAsync
 * checks the input paths, drops old mirrors, derives a common root directory from the input paths,
 * attaches each source file under a fixed alias, and copies table by table. Every attach path
 * passes through ResolveAndQuoteAttachPath, which needs the root from DeriveExtractionRoot.
 * ValidateIosTablesAsync reads the mirrors later and compares them with the Chats, Messages and
 * Contacts tables. Both public methods record their outcome in the shared ExtractionReport.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Exceptions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Extensions;
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Extraction
{
    /// <summary>
    /// Runs its SQL through the caller's connection and transaction and holds no connection of its
    /// own, so the attached aliases and ios_ tables persist on that connection after a call
    /// returns.
    /// </summary>
    public class IosTableCopier : ComponentBase, IIosTableCopier
    {
        // Receives the number of copied iOS tables and the validation results.
        private readonly ExtractionReport _report;
        // Number of iOS tables recorded as copied in the extraction report.
        private const int ExpectedTableCount = 11;
        // Discrepancy percentage quoted when validation fails.
        private const double MaxAllowedDiscrepancyPercentage = 5.0;
        // Alias under which AddressBookImages.sqlitedb is attached.
        private const string AddressBookImagesAlias = "addressbookimages";

        /// <summary>
        /// The report is held for the object's lifetime; both public methods write to it, so one
        /// instance accumulates results for one extraction.
        /// </summary>
        public IosTableCopier(
            Microsoft.Extensions.Logging.ILogger<IosTableCopier> logger,
            ExtractionReport report)
            : base(logger, "TableCopier")
        {
            // A null report fails here at construction rather than at the first record call after
            // the copy has already run.
            _report = report ?? throw new ArgumentNullException(nameof(report));
        }
        /// <summary>
        /// The steps run in a fixed order: drop the old mirrors, attach the sources, then copy,
        /// because each copy selects through an alias that must already be attached. Any exception
        /// is logged and rethrown unchanged, so the caller's transaction decides what to roll back.
        /// </summary>
        [LogException]
        public async Task CopyIosTablesAsync(
            SqliteConnection WeltaVioDb,
            string chatStoragePath,
            string addressBookPath,
            string addressBookImagesPath,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
        {
            // The two required files are checked before anything touches the database, so a bad
            // path leaves the existing ios_ tables in place.
            if (WeltaVioDb == null) throw new ArgumentNullException(nameof(WeltaVioDb));
            if (string.IsNullOrWhiteSpace(chatStoragePath))
                throw new ArgumentException("ChatStorage path cannot be null or empty", nameof(chatStoragePath));
            if (!System.IO.File.Exists(chatStoragePath))
                throw new System.IO.FileNotFoundException($"ChatStorage database not found at path: {chatStoragePath}", chatStoragePath);
            if (string.IsNullOrWhiteSpace(addressBookPath))
                throw new ArgumentException("AddressBook path cannot be null or empty", nameof(addressBookPath));
            if (!System.IO.File.Exists(addressBookPath))
                throw new System.IO.FileNotFoundException($"AddressBook database not found at path: {addressBookPath}", addressBookPath);

            // Unlike chatStoragePath/addressBookPath above, addressBookImagesPath is optional.
            // Validate the path only when one is actually provided.
            bool hasAddressBookImages = !string.IsNullOrWhiteSpace(addressBookImagesPath);
            if (hasAddressBookImages && !System.IO.File.Exists(addressBookImagesPath))
                throw new System.IO.FileNotFoundException(
                    $"AddressBookImages database not found at path: {addressBookImagesPath}",
                    addressBookImagesPath);

            // Inside the try, any failure is logged and rethrown; nothing is swallowed.
            try
            {
                LogInfo("Starting iOS table copy from ChatStorage: {ChatStoragePath}, AddressBook: {AddressBookPath}, AddressBookImages: {AddressBookImagesPath}",
                    chatStoragePath, addressBookPath, addressBookImagesPath ?? "(not present)");

                // Drop any existing ios_ tables FIRST (before attaching)
                await DropExistingIosTablesAsync(WeltaVioDb, transaction, cancellationToken);

                // The root that every attached database file must lie under.
                string extractionRoot = DeriveExtractionRoot(chatStoragePath, addressBookPath, addressBookImagesPath);

                // Attach the iOS databases individually under their own aliases.
                await AttachIosBackupAsync(WeltaVioDb, transaction, chatStoragePath, extractionRoot, cancellationToken);
                await AttachAddressBookAsync(WeltaVioDb, transaction, addressBookPath, extractionRoot, cancellationToken);
                // The images alias is attached only when a path was given; CopyAllTablesAsync gets
                // the same flag, so it never selects from an alias that was not attached.
                if (hasAddressBookImages)
                    await AttachAddressBookImagesAsync(WeltaVioDb, transaction, addressBookImagesPath!, extractionRoot, cancellationToken);

                // Copy all tables
                await CopyAllTablesAsync(WeltaVioDb, transaction, hasAddressBookImages, cancellationToken);

                // The count comes from the constant, not from counting the tables or rows actually
                // written.
                _report.RecordIosTablesCopied(ExpectedTableCount);

                LogInfo("iOS table copy completed successfully. Copied {Count} tables", ExpectedTableCount);
            }
            catch (SqliteException ex)
            {
                // SqliteException is caught before the general handler, so database errors get
                // their own log message; both handlers rethrow with the original stack.
                LogException(ex, "Database error during iOS table copy");
                throw;
            }
            catch (Exception ex)
            {
                LogException(ex, "Unexpected error during iOS table copy");
                throw;
            }
        }
        /// <summary>
        /// Each of the three entity queries reads one ios_ mirror and one extracted table in a
        /// single statement, so all of them must exist. Results are recorded in the report before
        /// the pass/fail decision, so failing runs are recorded too.
        /// </summary>
        [LogException]
        public async Task<IEnumerable<IosTableValidationResult>> ValidateIosTablesAsync(
            SqliteConnection WeltaVioDb,
            CancellationToken cancellationToken)
        {
            if (WeltaVioDb == null) throw new ArgumentNullException(nameof(WeltaVioDb));

            try
            {
                LogInfo("Starting iOS table validation");

                var results = new List<IosTableValidationResult>();

                // Validate Chats table
                var chatsValidation = await ValidateEntityCountAsync(WeltaVioDb, "Chats", @"
        SELECT
            (SELECT COUNT(*) FROM ios_chat) as SourceCount,
            (SELECT COUNT(*) FROM Chats) as ExtractedCount;
    ", cancellationToken);
                results.Add(chatsValidation);

                // Validate Messages table
                var messagesValidation = await ValidateEntityCountAsync(WeltaVioDb, "Messages", @"
        SELECT
            (SELECT COUNT(*) FROM ios_message) as SourceCount,
            (SELECT COUNT(*) FROM Messages WHERE IsDeleted = 0) as ExtractedCount;
    ", cancellationToken);
                results.Add(messagesValidation);

                // Validate Contacts table
                var contactsValidation = await ValidateEntityCountAsync(WeltaVioDb, "Contacts", @"
        SELECT
            (SELECT COUNT(DISTINCT id) FROM ios_handle) as SourceCount,
            (SELECT COUNT(*) FROM Contacts WHERE IsDeleted = 0) as ExtractedCount;
    ", cancellationToken);
                results.Add(contactsValidation);

                _report.RecordValidationResults(results);

                // IsValid comes from IosTableValidationResult; this method only gathers the
                // results and does not apply the percentage itself.
                var failures = results.Where(r => !r.IsValid).ToList();

                if (failures.Any())
                {
                    // Each failure becomes one "Entity: source vs extracted (x.xx% discrepancy)"
                    // fragment, joined with "; ", for both the log line and the exception text.
                    var errorDetails = string.Join("; ", failures.Select(f =>
                        $"{f.Entity}: {f.SourceCount} source vs {f.ExtractedCount} extracted ({f.DiscrepancyPercentage:F2}% discrepancy)"));
                    LogError("iOS table validation failed: {ErrorMessage}", errorDetails);
                    // The constant only appears in this message text; the pass/fail test is the
                    // results' own IsValid.
                    throw new IosTableValidationException(
                        $"Validation failed with discrepancies exceeding {MaxAllowedDiscrepancyPercentage}%: {errorDetails}");
                }

                LogInfo("iOS table validation passed for all {Count} entity types", results.Count);

                return results;
            }
            catch (SqliteException ex)
            {
                LogException(ex, "Database error during iOS table validation");
                throw;
            }
            catch (Exception ex) when (ex is not IosTableValidationException)
            {
                // The filter keeps the validation exception thrown above out of this handler, so
                // it is logged once by LogError and not again as unexpected.
                LogException(ex, "Unexpected error during iOS table validation");
                throw;
            }
        }
        /// <summary>
        /// Runs a query that must return one row with SourceCount and ExtractedCount columns and
        /// wraps the two counts in a result tagged with the entity name. An empty result set throws
        /// InvalidOperationException and produces no result.
        /// </summary>
        private async Task<IosTableValidationResult> ValidateEntityCountAsync(
            SqliteConnection WeltaVioDb,
            string entityName,
            string validationSql,
            CancellationToken cancellationToken)
        {
            // No transaction is passed here, unlike the copy commands, because
            // ValidateIosTablesAsync receives only the connection.
            using var command = new SqliteCommand(validationSql, WeltaVioDb);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);

            if (!await reader.ReadAsync(cancellationToken))
            {
                throw new InvalidOperationException($"Validation query for {entityName} returned no results");
            }

            var sourceCount = reader.GetRequired<long>("SourceCount");
            var extractedCount = reader.GetRequired<long>("ExtractedCount");

            var result = new IosTableValidationResult
            {
                Entity = entityName,
                SourceCount = sourceCount,
                ExtractedCount = extractedCount
            };

            LogDebug("Validation result for {Entity}: {SourceCount} source, {ExtractedCount} extracted, {Discrepancy:F2}% discrepancy",
                entityName, sourceCount, extractedCount, result.DiscrepancyPercentage);

            return result;
        }
        /// <summary>
        /// Removes the ios_ mirrors left by an earlier run, so each CREATE TABLE IF NOT EXISTS in
        /// the copy step creates its table with the current column list.
        /// </summary>
        private async Task DropExistingIosTablesAsync(SqliteConnection WeltaVioDb, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            LogDebug("Dropping existing ios_ tables");

            // Disable foreign key constraints temporarily
            using var disableFk = new SqliteCommand("PRAGMA foreign_keys = OFF;", WeltaVioDb, transaction);
            await disableFk.ExecuteNonQueryAsync(cancellationToken);
            // ios_ABMultiValue and ios_ABImage reference ios_ABPerson, so they are dropped before
            // it. Join tables come ahead of the chat, message, attachment and handle tables.
            // ios_ABStore is not in this list; CopyTableDynamicallyAsync drops it itself.
            var dropCommands = @"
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
            // All eleven DROP statements go in one command text, and the command executes them
            // all.
            using var command = new SqliteCommand(dropCommands, WeltaVioDb, transaction);
            await command.ExecuteNonQueryAsync(cancellationToken);

            // Re-enable foreign key constraints
            using var enableFk = new SqliteCommand("PRAGMA foreign_keys = ON;", WeltaVioDb, transaction);
            await enableFk.ExecuteNonQueryAsync(cancellationToken);
        }

        // SECURITY: the path is inlined as a quoted SQLite string literal.
        // ResolveAndQuoteAttachPath enforces that the resolved path never escapes the
        // known extraction root and that the file actually exists before it is inlined.
        private async Task AttachIosBackupAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string iosBackupPath, string extractionRoot, CancellationToken cancellationToken)
        {
            // The DETACH runs first because SQLite rejects ATTACH under an alias that the
            // connection is still using from an earlier call.
            LogDebug("Attaching iOS backup database from {BackupPath}", iosBackupPath);

            // Always detach first if already attached
            try
            {
                // Any SqliteException from DETACH is treated as "alias not attached" and ignored,
                // so a first call on a fresh connection still proceeds to the ATTACH.
                using var detachCmd = new SqliteCommand("DETACH DATABASE ios_backup;", WeltaVioDb, transaction);
                await detachCmd.ExecuteNonQueryAsync(cancellationToken);
                LogDebug("Detached existing ios_backup database before re-attaching");
            }
            catch (SqliteException)
            {
                // Not attached, which is fine
            }

            // The returned value already includes the surrounding single quotes, so it is
            // concatenated without adding quotes here.
            string attachPath = ResolveAndQuoteAttachPath(iosBackupPath, extractionRoot);
            var attachSql = "ATTACH DATABASE " + attachPath + " AS ios_backup;";
            using var command = new SqliteCommand(attachSql, WeltaVioDb, transaction);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Same detach-then-attach sequence as AttachIosBackupAsync, for the alias addressbook,
        /// which CopyAllTablesAsync reads ABPerson, ABMultiValue and ABStore from.
        /// </summary>
        private async Task AttachAddressBookAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string addressBookPath, string extractionRoot, CancellationToken cancellationToken)
        {
            LogDebug("Attaching AddressBook database from {AddressBookPath}", addressBookPath);

            // Always detach first if already attached
            try
            {
                using var detachCmd = new SqliteCommand("DETACH DATABASE addressbook;", WeltaVioDb, transaction);
                await detachCmd.ExecuteNonQueryAsync(cancellationToken);
                LogDebug("Detached existing addressbook database before re-attaching");
            }
            catch (SqliteException)
            {
                // Not attached, which is fine
            }

            // May throw SecurityException or FileNotFoundException before any ATTACH is issued;
            // the alias stays detached in that case.
            string attachPath = ResolveAndQuoteAttachPath(addressBookPath, extractionRoot);
            var attachSql = "ATTACH DATABASE " + attachPath + " AS addressbook;";
            using var command = new SqliteCommand(attachSql, WeltaVioDb, transaction);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // AddressBookImages.sqlitedb carries avatar image BLOBs in the
        // ABThumbnailImage and ABFullSizeImage tables.
        private async Task AttachAddressBookImagesAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string addressBookImagesPath, string extractionRoot, CancellationToken cancellationToken)
        {
            // Same sequence again, under the alias from AddressBookImagesAlias, which the photo
            // SQL in CopyContactPhotosAsync names literally as addressbookimages.
            LogDebug("Attaching AddressBookImages database from {AddressBookImagesPath}", addressBookImagesPath);

            // Always detach first if already attached
            try
            {
                using var detachCmd = new SqliteCommand(
                    $"DETACH DATABASE {AddressBookImagesAlias};", WeltaVioDb, transaction);
                await detachCmd.ExecuteNonQueryAsync(cancellationToken);
                LogDebug("Detached existing addressbookimages database before re-attaching");
            }
            catch (SqliteException)
            {
                // Not attached, which is fine
            }

            string attachPath = ResolveAndQuoteAttachPath(addressBookImagesPath, extractionRoot);
            // The alias is a compile-time constant, and the path is a quoted literal, so
            // interpolation adds no other text to the SQL.
            var attachSql = $"ATTACH DATABASE {attachPath} AS {AddressBookImagesAlias};";
            using var command = new SqliteCommand(attachSql, WeltaVioDb, transaction);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Copies every mirror in sequence within one transaction; ios_backup tables come first,
        /// then addressbook tables, then images and ABStore. ios_ABPerson is created before
        /// ios_ABMultiValue and ios_ABImage, whose foreign keys name it.
        /// </summary>
        private async Task CopyAllTablesAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction, bool hasAddressBookImages, CancellationToken cancellationToken)
        {
            LogDebug("Copying {Count} iOS tables", ExpectedTableCount);

            // Each CREATE statement doubles as the column whitelist: CopyTableAsync reads the new
            // table's columns and copies only those.
            await CopyTableAsync(WeltaVioDb, transaction, "chat", @"
        CREATE TABLE IF NOT EXISTS ios_chat (
            ROWID INTEGER PRIMARY KEY,
            guid TEXT,
            chat_identifier TEXT,
            display_name TEXT,
            group_id TEXT,
            style INTEGER,
            service_name TEXT,
            last_read_message_timestamp INTEGER
        );", "ios_backup", cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "handle", @"
        CREATE TABLE IF NOT EXISTS ios_handle (
            ROWID INTEGER PRIMARY KEY AUTOINCREMENT,
            id TEXT,
            country TEXT,
            service TEXT,
            uncanonicalized_id TEXT,
            person_centric_id TEXT
        );", "ios_backup", cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "message", @"
        CREATE TABLE IF NOT EXISTS ios_message (
            ROWID INTEGER PRIMARY KEY,
            guid TEXT,
            text TEXT,
            handle_id INTEGER,
            service TEXT,
            date INTEGER,
            is_from_me INTEGER,
            is_read INTEGER,
            date_read INTEGER,
            thread_originator_guid TEXT,
            thread_originator_part TEXT,
            is_audio_message INTEGER,
            item_type INTEGER,
            associated_message_type INTEGER,
            expressive_send_style_id TEXT,
            balloon_bundle_id TEXT,
            date_edited INTEGER,
            message_summary_info BLOB,
            group_title TEXT,
            group_action_type INTEGER,
            other_handle TEXT,
            attributedBody BLOB,
            reply_to_guid TEXT,
            associated_message_guid TEXT,
            payload_data BLOB,
            schedule_type INTEGER,
            schedule_state INTEGER
        );", "ios_backup", cancellationToken);

            // The join tables declare no ROWID column, so CopyTableAsync gives them no ROWID copy
            // and SQLite assigns fresh rowids.
            await CopyTableAsync(WeltaVioDb, transaction, "chat_handle_join", @"
        CREATE TABLE IF NOT EXISTS ios_chat_handle_join (
            chat_id INTEGER,
            handle_id INTEGER
        );", "ios_backup", cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "chat_message_join", @"
        CREATE TABLE IF NOT EXISTS ios_chat_message_join (
            message_id INTEGER,
            chat_id INTEGER
        );", "ios_backup", cancellationToken);

            // chat_recoverable_message_join does not exist on older (pre-16) iOS backups.
            // Copy it only when the backup has it, otherwise create an empty mirror table.
            await CopyOptionalTableAsync(
                WeltaVioDb, transaction, "chat_recoverable_message_join", @"
        CREATE TABLE IF NOT EXISTS ios_chat_recoverable_message_join (
            chat_id INTEGER,
            message_id INTEGER,
            delete_date INTEGER
        );",
                cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "attachment", @"
        CREATE TABLE IF NOT EXISTS ios_attachment (
            ROWID INTEGER PRIMARY KEY,
            guid TEXT,
            filename TEXT,
            transfer_name TEXT,
            uti TEXT,
            mime_type TEXT,
            total_bytes INTEGER,
            is_sticker INTEGER,
            transfer_state INTEGER,
            emoji_image_short_description TEXT
        );", "ios_backup", cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "message_attachment_join", @"
        CREATE TABLE IF NOT EXISTS ios_message_attachment_join (
            attachment_id INTEGER,
            message_id INTEGER
        );", "ios_backup", cancellationToken);

            // ABPerson is mirrored with only its ROWID and the two name columns; any other source
            // columns are listed as extra and skipped.
            await CopyTableAsync(WeltaVioDb, transaction, "ABPerson", @"
        CREATE TABLE IF NOT EXISTS ios_ABPerson (
            ROWID INTEGER PRIMARY KEY,
            First TEXT,
            Last TEXT
        );", "addressbook", cancellationToken);

            await CopyTableAsync(WeltaVioDb, transaction, "ABMultiValue", @"
        CREATE TABLE IF NOT EXISTS ios_ABMultiValue (
            ROWID INTEGER PRIMARY KEY,
            record_id INTEGER,
            property INTEGER,
            value TEXT,
            FOREIGN KEY (record_id) REFERENCES ios_ABPerson(ROWID)
        );", "addressbook", cancellationToken);

            // Contact photos come from AddressBookImages.sqlitedb (ABThumbnailImage/ABFullSizeImage)
            // and are merged into the ios_ABImage table.
            if (hasAddressBookImages)
            {
                // This branch runs only when the images alias was attached, so the photo SQL can
                // name addressbookimages.
                await CopyContactPhotosAsync(WeltaVioDb, transaction, cancellationToken);
            }
            else
            {
                // No AddressBookImages.sqlitedb — create the table empty so it still exists.
                LogDebug("AddressBookImages.sqlitedb not present — creating empty ios_ABImage table");
                // The same DDL as in CopyContactPhotosAsync, so later readers see one ios_ABImage
                // schema whether or not photos were available.
                using var createCmd = new SqliteCommand(@"
        CREATE TABLE IF NOT EXISTS ios_ABImage (
            ROWID INTEGER PRIMARY KEY,
            record_id INTEGER,
            data BLOB,
            FOREIGN KEY (record_id) REFERENCES ios_ABPerson(ROWID)
        );", WeltaVioDb, transaction);
                await createCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Copy ABStore table from addressbook
            await CopyTableDynamicallyAsync(WeltaVioDb, transaction, "ABStore", "addressbook", cancellationToken);
        }

        /// <summary>
        /// Fills ios_ABImage from AddressBookImages.sqlitedb's avatar tables.
        /// ABThumbnailImage is preferred; ABFullSizeImage is the fallback for any contact
        /// that has no thumbnail row.
        /// </summary>
        private async Task CopyContactPhotosAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            // The thumbnail insert must run before the full-size insert, since the fallback
            // excludes record_ids already present in ios_ABImage.
            LogDebug("Populating ios_ABImage from real AddressBookImages photo tables");

            // Create the table explicitly with a BLOB data column, then insert from source.
            SqliteCommand createCmd;
            using (createCmd = new SqliteCommand(@"
        CREATE TABLE IF NOT EXISTS ios_ABImage (
            ROWID INTEGER PRIMARY KEY,
            record_id INTEGER,
            data BLOB,
            FOREIGN KEY (record_id) REFERENCES ios_ABPerson(ROWID)
        );", WeltaVioDb, transaction))
            {
                await createCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Clears rows kept by CREATE TABLE IF NOT EXISTS when a table already existed, so no
            // photo is inserted twice.
            using (createCmd = new SqliteCommand("DELETE FROM ios_ABImage;", WeltaVioDb, transaction))
            {
                await createCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Each source table is checked separately, because a file may have only one of the two
            // tables.
            bool hasThumbnail = await SourceTableExistsAsync(
                WeltaVioDb, transaction, "ABThumbnailImage", AddressBookImagesAlias, cancellationToken);
            bool hasFullSize = await SourceTableExistsAsync(
                WeltaVioDb, transaction, "ABFullSizeImage", AddressBookImagesAlias, cancellationToken);

            // With neither table, the method ends here and leaves ios_ABImage empty, not missing.
            if (!hasThumbnail && !hasFullSize)
            {
                LogWarning("AddressBookImages.sqlitedb present but contains neither ABThumbnailImage nor ABFullSizeImage — ios_ABImage left empty; contacts will fall back to initials.");
                return;
            }

            // Prefer the smaller thumbnail for every contact that has one.
            if (hasThumbnail)
            {
                // Keeps one row per record_id: the lowest ROWID among rows with non-null data.
                // Example: record 7 has thumbnail rows with ROWID 3 (null data), 5 and 9; only
                // ROWID 5 is copied. The target ROWID is newly assigned, not the source ROWID.
                using (createCmd = new SqliteCommand(@"
                INSERT INTO ios_ABImage (record_id, data)
                SELECT record_id, data
                FROM addressbookimages.ABThumbnailImage
                WHERE data IS NOT NULL
                  AND ROWID IN (SELECT MIN(ROWID) FROM addressbookimages.ABThumbnailImage WHERE data IS NOT NULL GROUP BY record_id);",
                    WeltaVioDb, transaction))
                {
                    int thumbnailCount = await createCmd.ExecuteNonQueryAsync(cancellationToken);
                    LogDebug("Copied {Count} contact thumbnail photo(s) into ios_ABImage", thumbnailCount);
                }
            }

            // Fallback: any contact with no thumbnail row but a full-size image still gets a photo.
            if (hasFullSize)
            {
                // Uses the same lowest-ROWID-per-record rule, and adds only records with no
                // thumbnail row. Example: records 7 and 8 have full-size images, and 7 already has
                // a thumbnail, so only 8 is added.
                using (createCmd = new SqliteCommand(@"
                INSERT INTO ios_ABImage (record_id, data)
                SELECT f.record_id, f.data
                FROM addressbookimages.ABFullSizeImage f
                WHERE f.data IS NOT NULL
                  AND f.record_id NOT IN (SELECT record_id FROM ios_ABImage)
                  AND f.ROWID IN (SELECT MIN(ROWID) FROM addressbookimages.ABFullSizeImage WHERE data IS NOT NULL GROUP BY record_id);",
                    WeltaVioDb, transaction))
                {
                    int fullSizeCount = await createCmd.ExecuteNonQueryAsync(cancellationToken);
                    LogDebug("Copied {Count} contact full-size photo(s) into ios_ABImage (thumbnail-absent fallback)", fullSizeCount);
                }
            }
        }

        /// <summary>
        /// Copies a table that only exists on newer iOS versions. If the table is present on the
        /// source it is copied normally via CopyTableAsync; if it is absent, only the empty target
        /// mirror table is created and the copier proceeds rather than failing.
        /// </summary>
        private async Task CopyOptionalTableAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string tableName, string createTableSql, CancellationToken cancellationToken)
        {
            // The existence check and the copy both use the ios_backup alias, so this method
            // serves only the message database.
            bool sourceExists = await SourceTableExistsAsync(WeltaVioDb, transaction, tableName, "ios_backup", cancellationToken);
            if (sourceExists)
            {
                await CopyTableAsync(WeltaVioDb, transaction, tableName, createTableSql, "ios_backup", cancellationToken);
                return;
            }

            LogWarning(
                "iOS backup has no '{TableName}' table (pre-iOS 16) — creating an empty mirror; Recently Deleted messages cannot be detected on this backup.",
                tableName);

            // Without a source table, the mirror is created empty from the same DDL, so later
            // queries on it return no rows instead of failing.
            using var createCommand = new SqliteCommand(createTableSql, WeltaVioDb, transaction);
            await createCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Returns whether a table exists in an attached SQLite database by name,
        /// via sqlite_master.
        /// </summary>
        private async Task<bool> SourceTableExistsAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string tableName, string sourceAlias, CancellationToken cancellationToken)
        {
            // The alias is placed in the SQL text and must be a known alias; only the table name
            // is bound as a parameter. The '=' match is exact and case-sensitive.
            string checkSql = $"SELECT name FROM {sourceAlias}.sqlite_master WHERE type='table' AND name=@tableName;";
            using var checkCmd = new SqliteCommand(checkSql, WeltaVioDb, transaction);
            checkCmd.Parameters.AddWithValue("@tableName", tableName);
            var result = await checkCmd.ExecuteScalarAsync(cancellationToken);
            // ExecuteScalar gives null when sqlite_master has no matching row, which maps to false
            // here.
            return result != null && result != DBNull.Value;
        }
        private async Task CopyTableAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string tableName, string createTableSql, string sourceAlias,
            CancellationToken cancellationToken)
        {
            LogDebug("Copying iOS table: {TableName} from {SourceAlias}", tableName, sourceAlias);

            // Create the target table
            using var createCmd = new SqliteCommand(createTableSql, WeltaVioDb, transaction);
            // The target must exist before GetTableColumnsAsync reads its columns below.
            await createCmd.ExecuteNonQueryAsync(cancellationToken);

            // Get columns from DDL (contains all columns we care about) 
            var expectedColumns = await GetTableColumnsAsync(WeltaVioDb, "ios_" + tableName, transaction, cancellationToken);
            // Get actual columns present in source iOS backup
            var sourceColumns = await GetTableColumnsAsync(WeltaVioDb, $"{sourceAlias}.{tableName}", transaction, cancellationToken);

            // Missing columns become NULL rather than a crash.
            var missingColumns = expectedColumns
                .Where(col => !col.Equals("ROWID", StringComparison.OrdinalIgnoreCase))
                .Except(sourceColumns, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (missingColumns.Any())
            {
                LogWarning(
                    "iOS backup table '{TableName}' is missing {Count} expected column(s) that will be left NULL in the mirror: {Columns}. " +
                    "This typically indicates an older iOS version that pre-dates these fields.",
                    tableName, missingColumns.Count, string.Join(", ", missingColumns));
            }

            // Clear existing data
            var clearSql = "DELETE FROM ios_" + tableName + ";";
            // Clears rows kept by CREATE TABLE IF NOT EXISTS when a table already existed, so
            // repeated calls do not duplicate data.
            using (var deleteCmd = new SqliteCommand(clearSql, WeltaVioDb, transaction))
            {
                await deleteCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Copy using explicit column list - only columns that exist in both
            var columnsToInsert = expectedColumns.Where(col =>
                col.Equals("ROWID", StringComparison.OrdinalIgnoreCase) ||
                sourceColumns.Contains(col, StringComparer.OrdinalIgnoreCase)).ToList(); var columnList = string.Join(", ", columnsToInsert);

            // ROWID is always in the column list, since the source's implicit rowid can be
            // selected by that name. Example: if source message lacks schedule_type, the list
            // omits it and that column stays NULL for every copied row.
            var copySql = $"INSERT INTO ios_{tableName} ({columnList}) SELECT {columnList} FROM {sourceAlias}.{tableName};";
            using var insertCmd = new SqliteCommand(copySql, WeltaVioDb, transaction);
            // Column names come from the target DDL and are joined unquoted, so they must be plain
            // identifiers.
            await insertCmd.ExecuteNonQueryAsync(cancellationToken);

            // Log if there are extra columns in iOS we're not capturing
            var extraColumns = sourceColumns.Except(expectedColumns, StringComparer.OrdinalIgnoreCase).ToList();
            // Extra source columns do not affect the copy; they appear only in this warning.
            if (extraColumns.Any())
            {
                LogWarning(
                    "iOS backup table '{TableName}' has {Count} extra column(s) not in our schema: {Columns}. " +
                    "These columns are ignored but may indicate a newer iOS version.",
                    tableName, extraColumns.Count, string.Join(", ", extraColumns));
            }
        }
        /// <summary>
        /// Copies a table whose columns are not fixed in the code: the mirror takes its column list
        /// from the source table itself. If the source has no columns, as with a missing table, the
        /// method returns before the DROP, so a mirror from an earlier run stays unchanged.
        /// </summary>
        private async Task CopyTableDynamicallyAsync(
            SqliteConnection WeltaVioDb, SqliteTransaction transaction,
            string tableName, string sourceAlias,
            CancellationToken cancellationToken)
        {
            LogDebug("Copying iOS table dynamically: {TableName} from {SourceAlias}", tableName, sourceAlias);

            var sourceColumns = await GetTableColumnsAsync(WeltaVioDb, $"{sourceAlias}.{tableName}", transaction, cancellationToken);

            if (sourceColumns.Count == 0)
            {
                LogWarning("Source table {SourceAlias}.{TableName} has no columns, skipping", sourceAlias, tableName);
                return;
            }

            // Every column except ROWID is declared TEXT, so SQLite stores numeric source values
            // as text in the mirror, while BLOBs remain BLOBs.
            var columnDefs = sourceColumns.Select(col =>
                col.Equals("ROWID", StringComparison.OrdinalIgnoreCase) ? "ROWID INTEGER PRIMARY KEY" : QuoteSqliteIdentifier(col) + " TEXT").ToList();

            // An existing ios_ABStore is dropped here so its column set follows the current source.
            // ios_ABStore does not appear in the drop list in DropExistingIosTablesAsync.
            var createSql = $"DROP TABLE IF EXISTS ios_{tableName}; CREATE TABLE IF NOT EXISTS ios_{tableName} ({string.Join(", ", columnDefs)});";

            // DROP and CREATE run as one multi-statement command.
            using var createCmd = new SqliteCommand(createSql, WeltaVioDb, transaction);
            await createCmd.ExecuteNonQueryAsync(cancellationToken);

            // The DELETE runs on a table created just above.
            var clearSql = "DELETE FROM ios_" + tableName + ";";
            using var deleteCmd = new SqliteCommand(clearSql, WeltaVioDb, transaction);
            await deleteCmd.ExecuteNonQueryAsync(cancellationToken);

            // Names are quoted here, unlike in CopyTableAsync, because the source supplies them
            // and they may contain spaces or keywords.
            var columnList = string.Join(", ", sourceColumns.Select(QuoteSqliteIdentifier));
            var copySql = $"INSERT INTO ios_{tableName} ({columnList}) SELECT {columnList} FROM {sourceAlias}.{tableName};";

            using var insertCmd = new SqliteCommand(copySql, WeltaVioDb, transaction);
            await insertCmd.ExecuteNonQueryAsync(cancellationToken);

            LogDebug("Successfully copied {TableName} with {ColumnCount} columns: {Columns}",
                tableName, sourceColumns.Count, string.Join(", ", sourceColumns));
        }

        private async Task<List<string>> GetTableColumnsAsync(
            SqliteConnection connection, string tableName, SqliteTransaction transaction, CancellationToken cancellationToken)
        {
            var columns = new List<string>();

            // Handle qualified table names (e.g., "ios_backup.chat").
            string pragmaSql;
            if (tableName.Contains("."))
            {
                var parts = tableName.Split('.');
                var dbAlias = parts[0];
                var actualTableName = parts[1];
                pragmaSql = $"PRAGMA {dbAlias}.table_info({actualTableName});";
            }
            else
            {
                pragmaSql = "PRAGMA table_info(" + tableName + ");";
            }

            using var cmd = new SqliteCommand(pragmaSql, connection, transaction);
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

            // Reads one row per column and takes its name field.
            while (await reader.ReadAsync(cancellationToken))
            {
                columns.Add(reader.GetRequired<string>("name"));
            }

            return columns;
        }

        /// <summary>
        /// Derives the extraction root from the provided database file paths: the longest
        /// directory prefix common to all of them.
        /// </summary>
        private static string DeriveExtractionRoot(string chatStoragePath, string addressBookPath, string? addressBookImagesPath)
        {
            // GetDirectoryName returns null for a filesystem root, so the full path itself is used
            // in that case.
            var dirs = new List<string>
            {
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(chatStoragePath))
                    ?? System.IO.Path.GetFullPath(chatStoragePath),
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(addressBookPath))
                    ?? System.IO.Path.GetFullPath(addressBookPath)
            };

            // The optional images path is added only when present, matching the attach step that
            // skips it.
            if (!string.IsNullOrWhiteSpace(addressBookImagesPath))
            {
                dirs.Add(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(addressBookImagesPath))
                    ?? System.IO.Path.GetFullPath(addressBookImagesPath));
            }

            return LongestCommonDirectoryPrefix(dirs);
        }

        /// <summary>
        /// Starts from the first directory and moves up to its parent until every directory lies at
        /// or under the candidate. Example: /data/a/b and /data/a/c start at /data/a/b, fail for
        /// /data/a/c, then settle at /data/a. The list must hold at least one entry;
        /// DeriveExtractionRoot always passes two or three.
        /// </summary>
        private static string LongestCommonDirectoryPrefix(IReadOnlyList<string> directories)
        {
            var candidate = directories[0];
            // Each loop step removes one path segment, so the loop ends at the latest when it
            // reaches the path root.
            while (!directories.All(dir => IsSameOrUnder(dir, candidate)))
            {
                var parent = System.IO.Path.GetDirectoryName(candidate);
                // Without a parent, the candidate is already a root; the path root is returned,
                // which covers every directory on that volume.
                if (string.IsNullOrEmpty(parent) || parent == candidate)
                {
                    // Returns the root of the first directory's path; directories on other volumes
                    // do not change the result.
                    return System.IO.Path.GetPathRoot(candidate) ?? candidate;
                }
                candidate = parent;
            }
            return candidate;
        }

        /// <summary>
        /// Proper containment check, not a raw string prefix — guards against a sibling
        /// directory that merely shares a name prefix (e.g. 'Backup' vs 'Backup-2').
        /// </summary>
        private static bool IsSameOrUnder(string path, string ancestor)
        {
            // Equality is case-insensitive, so the same folder written in different case counts as
            // one.
            if (string.Equals(path, ancestor, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The separator is added only when missing, so a root such as C:\ is not turned into
            // C:\\.
            var ancestorWithSep = ancestor.EndsWith(System.IO.Path.DirectorySeparatorChar)
                ? ancestor
                : ancestor + System.IO.Path.DirectorySeparatorChar;
            return path.StartsWith(ancestorWithSep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Wraps a value as a single-quoted SQLite string literal, doubling any embedded single
        /// quote.
        /// </summary>
        internal static string QuoteSqliteStringLiteral(string value)
        {
            // Example: O'Brien becomes 'O''Brien', so the embedded quote stays inside the literal.
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Wraps a name as a double-quoted SQLite identifier, doubling any embedded double quote.
        /// </summary>
        private static string QuoteSqliteIdentifier(string name)
        {
            // Example: a column named my"col becomes "my""col", and a name with spaces stays one
            // identifier.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Resolves a raw filesystem path and validates that it (a) stays inside the known
        /// extraction root and (b) actually exists — then returns it as a quoted SQLite string
        /// literal ready for direct inlining into an ATTACH statement.
        /// </summary>
        internal static string ResolveAndQuoteAttachPath(string rawPath, string rootDirectory)
        {
            // Both paths are made absolute first, which removes ".." segments before the prefix
            // comparison.
            string resolved = System.IO.Path.GetFullPath(rawPath);
            string rootFull = System.IO.Path.GetFullPath(rootDirectory);
            // A trailing separator keeps a sibling such as C:\Backup-2 from passing for the root
            // C:\Backup.
            if (!rootFull.EndsWith(System.IO.Path.DirectorySeparatorChar))
            {
                rootFull = rootFull + System.IO.Path.DirectorySeparatorChar;
            }
            // Case-insensitive comparison; a path equal to the root itself never passes, because
            // it lacks the trailing separator.
            if (!resolved.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException(
                    $"ATTACH path '{resolved}' escapes extraction root '{rootFull}'. " +
                    "Possible directory-traversal attempt.");
            }
            // Runs after the prefix test, so a path outside the root raises SecurityException even
            // when the file does not exist.
            if (!System.IO.File.Exists(resolved))
            {
                throw new System.IO.FileNotFoundException(
                    $"ATTACH database file not found.", resolved);
            }
            // Quotes the absolute path, not the raw input, so the database attached is the one
            // that passed both checks.
            return QuoteSqliteStringLiteral(resolved);
        }
    }
}
