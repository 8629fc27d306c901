/*
 * Holds SQLite DDL strings, each creating one ios_-prefixed table with CREATE TABLE IF NOT EXISTS.
 * Running any of them against a database that already has the table changes nothing, even if the
 * existing table has a different column layout, so adding a column here does not reach existing
 * files. Tables refer to each other through plain integer id columns such as handle_id and
 * chat_id. Only the two AB value tables declare foreign keys, both to ios_ABPerson.
 */
namespace WeltaVio.Service.Data;

public static class IosSchemas
{
    /// <summary>
    /// Only this table uses AUTOINCREMENT, so SQLite never reuses the ROWID of a deleted handle for
    /// a new row.
    /// </summary>
    public const string CreateIosHandleTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_handle (
            ROWID INTEGER PRIMARY KEY AUTOINCREMENT,
            id TEXT,
            country TEXT,
            service TEXT,
            uncanonicalized_id TEXT,
            person_centric_id TEXT
        );";

    /// <summary>
    /// ROWID is an alias for the SQLite rowid, so an explicit ROWID given on insert is stored as
    /// given. Other tables point at messages through message_id columns that hold this value.
    /// </summary>
    public const string CreateIosMessageTableSql = @"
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
        );";

    /// <summary>
    /// Chat rows are keyed by ROWID, which the join tables reference as chat_id.
    /// </summary>
    public const string CreateIosChatTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_chat (
            ROWID INTEGER PRIMARY KEY,
            guid TEXT,
            chat_identifier TEXT,
            display_name TEXT,
            group_id TEXT,
            style INTEGER,
            service_name TEXT,
            last_read_message_timestamp INTEGER
        );";

    /// <summary>
    /// Has no key or unique constraint, so inserting the same chat and handle pair twice stores two
    /// rows.
    /// </summary>
    public const string CreateIosChatHandleJoinTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_chat_handle_join (
            chat_id INTEGER,
            handle_id INTEGER
        );";

    /// <summary>
    /// Links messages to chats without any uniqueness, so a repeated pair is kept as a duplicate.
    /// </summary>
    public const string CreateIosChatMessageJoinTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_chat_message_join (
            message_id INTEGER,
            chat_id INTEGER
        );";

    /// <summary>
    /// Has the same keyless shape as the other joins, plus a delete_date integer per pair.
    /// </summary>
    public const string CreateIosChatRecoverableMessageJoinTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_chat_recoverable_message_join (
            chat_id INTEGER,
            message_id INTEGER,
            delete_date INTEGER
        );";

    /// <summary>
    /// Attachment rows are keyed by ROWID, which ios_message_attachment_join references as
    /// attachment_id.
    /// </summary>
    public const string CreateIosAttachmentTableSql = @"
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
        );";

    /// <summary>
    /// Its column order is attachment_id then message_id, the reverse of ios_chat_message_join,
    /// which matters for positional inserts.
    /// </summary>
    public const string CreateIosMessageAttachmentJoinTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_message_attachment_join (
            attachment_id INTEGER,
            message_id INTEGER
        );";

    /// <summary>
    /// This is the parent table for the foreign keys declared in ios_ABMultiValue and ios_ABImage.
    /// </summary>
    public const string CreateIosABPersonTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_ABPerson (
            ROWID INTEGER PRIMARY KEY,
            First TEXT,
            Last TEXT
        );";

    /// <summary>
    /// SQLite enforces the record_id foreign key only on connections that have foreign_keys turned
    /// on.
    /// </summary>
    public const string CreateIosABMultiValueTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_ABMultiValue (
            ROWID INTEGER PRIMARY KEY,
            record_id INTEGER,
            property INTEGER,
            value TEXT,
            FOREIGN KEY (record_id) REFERENCES ios_ABPerson(ROWID)
        );";

    /// <summary>
    /// Declares only a ROWID column, so rows carry nothing beyond their id.
    /// </summary>
    public const string CreateIosABStoreTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_ABStore (
            ROWID INTEGER PRIMARY KEY
        );";

    /// <summary>
    /// Stores image bytes as a BLOB per record_id, with the same foreign key to ios_ABPerson as
    /// ios_ABMultiValue.
    /// </summary>
    public const string CreateIosABImageTableSql = @"
        CREATE TABLE IF NOT EXISTS ios_ABImage (
            ROWID INTEGER PRIMARY KEY,
            record_id INTEGER,
            data BLOB,
            FOREIGN KEY (record_id) REFERENCES ios_ABPerson(ROWID)
        );";
}
