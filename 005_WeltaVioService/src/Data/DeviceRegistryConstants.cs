/*
 * Collects the SQL text and storage conventions for one DeviceRegistrations table keyed by device
 * UDID, with an index on OwnerSid for per-user lookups. The schema statement runs first, then the
 * placeholder cleanup. The cleanup statement is built once, when the class is initialized, from a
 * per-column predicate, and sets to NULL any identity column holding empty, placeholder or
 * fake-identifier text. Both writes that touch name, model and version keep the stored value when
 * the incoming one is NULL, so callers pass NULL rather than placeholder text. Booleans are stored
 * as 1/0 integers and timestamps as round-trip "O" text.
 */
namespace WeltaVio.Service.Data;

internal static class DeviceRegistryConstants
{
    /// <summary>
    /// Written into the INTEGER AutoBackupEnabled column; the mapper reads it back as a bool.
    /// </summary>
    public const int BooleanTrue = 1;
    public const int BooleanFalse = 0;
    /// <summary>
    /// The round-trip format keeps full fractional seconds and the Z or offset suffix; CreatedAt
    /// ordering compares these strings as text.
    /// </summary>
    public const string DateTimeFormat = "O";

    /// <summary>
    /// Both statements use IF NOT EXISTS, so running this on every startup is harmless. DeviceName,
    /// DeviceModel, ProductVersion and LastBackupTime are the only nullable columns, so BackupPath
    /// needs a non-null value even when it is empty.
    /// </summary>
    public const string CreateTableSql = @"
        CREATE TABLE IF NOT EXISTS DeviceRegistrations (
            DeviceUdid TEXT PRIMARY KEY NOT NULL,
            OwnerUsername TEXT NOT NULL,
            OwnerSid TEXT NOT NULL,
            BackupPath TEXT NOT NULL,
            DeviceName TEXT,
            DeviceModel TEXT,
            ProductVersion TEXT,
            AutoBackupEnabled INTEGER NOT NULL DEFAULT 1,
            LastBackupTime TEXT,
            CreatedAt TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_owner_sid ON DeviceRegistrations(OwnerSid);
    ";

    /// <summary>
    /// Inserts or updates keyed on the UDID. CreatedAt is absent from the SET list, so the first
    /// registration's creation time survives re-registration. Owner, path, flag and LastBackupTime
    /// are overwritten, and LastBackupTime becomes NULL when the incoming value is null.
    /// </summary>
    public const string UpsertSql = @"
        INSERT INTO DeviceRegistrations
            (DeviceUdid, OwnerUsername, OwnerSid, BackupPath, DeviceName, DeviceModel, ProductVersion, AutoBackupEnabled, LastBackupTime, CreatedAt, UpdatedAt)
        VALUES
            (@DeviceUdid, @OwnerUsername, @OwnerSid, @BackupPath, @DeviceName, @DeviceModel, @ProductVersion, @AutoBackupEnabled, @LastBackupTime, @CreatedAt, @UpdatedAt)
        ON CONFLICT(DeviceUdid) DO UPDATE SET
            OwnerUsername = excluded.OwnerUsername,
            OwnerSid = excluded.OwnerSid,
            BackupPath = excluded.BackupPath,
            -- #1999: persist device identity on update but never clobber a good stored name with a
            -- NULL (e.g. a later registration that only carried a UDID). COALESCE keeps the existing
            -- value when the incoming one is NULL, so previously-connected cards never go blank.
            DeviceName = COALESCE(excluded.DeviceName, DeviceRegistrations.DeviceName),
            DeviceModel = COALESCE(excluded.DeviceModel, DeviceRegistrations.DeviceModel),
            ProductVersion = COALESCE(excluded.ProductVersion, DeviceRegistrations.ProductVersion),
            AutoBackupEnabled = excluded.AutoBackupEnabled,
            LastBackupTime = excluded.LastBackupTime,
            UpdatedAt = excluded.UpdatedAt;
    ";

    /// <summary>
    /// Returns at most one row because DeviceUdid is the primary key; the mapper reads the columns
    /// by name.
    /// </summary>
    public const string SelectSql = @"
        SELECT DeviceUdid, OwnerUsername, OwnerSid, BackupPath, DeviceName, DeviceModel, ProductVersion, AutoBackupEnabled, LastBackupTime, CreatedAt, UpdatedAt
        FROM DeviceRegistrations
        WHERE DeviceUdid = @DeviceUdid;
    ";

    /// <summary>
    /// Served by idx_owner_sid and returns the newest CreatedAt first, compared as text.
    /// </summary>
    public const string SelectBySidSql = @"
        SELECT DeviceUdid, OwnerUsername, OwnerSid, BackupPath, DeviceName, DeviceModel, ProductVersion, AutoBackupEnabled, LastBackupTime, CreatedAt, UpdatedAt
        FROM DeviceRegistrations
        WHERE OwnerSid = @OwnerSid
        ORDER BY CreatedAt DESC;
    ";

    /// <summary>
    /// COUNT always yields exactly one row, so the scalar is never null. SQLite returns integers as
    /// 64-bit, which is why the caller casts the result to long.
    /// </summary>
    public const string CheckOwnershipSql = @"
        SELECT COUNT(1)
        FROM DeviceRegistrations
        WHERE DeviceUdid = @DeviceUdid AND OwnerSid = @OwnerSid;
    ";

    /// <summary>
    /// Affects zero rows for an unknown UDID, and the caller turns that into an
    /// InvalidOperationException.
    /// </summary>
    public const string UpdateBackupTimeSql = @"
        UPDATE DeviceRegistrations
        SET LastBackupTime = @LastBackupTime, UpdatedAt = @UpdatedAt
        WHERE DeviceUdid = @DeviceUdid;
    ";

    /// <summary>
    /// NULL parameters leave the stored column as it is, while UpdatedAt is refreshed on any
    /// matching row. When no row matches, the caller ignores it without error.
    /// </summary>
    public const string UpdateIdentitySql = @"
        UPDATE DeviceRegistrations
        SET DeviceName = COALESCE(@DeviceName, DeviceName),
            DeviceModel = COALESCE(@DeviceModel, DeviceModel),
            ProductVersion = COALESCE(@ProductVersion, ProductVersion),
            UpdatedAt = @UpdatedAt
        WHERE DeviceUdid = @DeviceUdid;
    ";

    /// <summary>
    /// The caller reports success only when at least one row was removed.
    /// </summary>
    public const string DeleteSql = @"
        DELETE FROM DeviceRegistrations
        WHERE DeviceUdid = @DeviceUdid;
    ";

    // An identity column holds placeholder data when it is empty or whitespace-only, equals
    // one of the known placeholder literals (case-insensitive), or contains a fake identifier
    // ("@", "-supportsRP-" or "_apple-mobdev2").
    private static string IsPlaceholderPredicate(string column)
        => $"{column} IS NOT NULL AND (" +
           $"TRIM({column}) = '' " +
           $"OR {column} = 'unknown' COLLATE NOCASE " +
           $"OR {column} = 'Apple device' COLLATE NOCASE " +
           $"OR {column} = 'Unknown Device' COLLATE NOCASE " +
           $"OR {column} = 'Unknown Model' COLLATE NOCASE " +
           $"OR {column} = 'Unknown Version' COLLATE NOCASE " +
           $"OR {column} LIKE '%@%' " +
           $"OR {column} LIKE '%-supportsRP-%' " +
           $"OR {column} LIKE '%\\_apple-mobdev2%' ESCAPE '\\'" +
           ")";

    /// <summary>
    /// One-time cleanup SQL for rows holding placeholder identity data: any column whose
    /// value matches <see cref="IsPlaceholderPredicate"/> is set to NULL, so the UPSERT's COALESCE
    /// can store the freshly-probed value on the next device registration. Idempotent: rows already
    /// holding clean values (or NULL) are untouched.
    /// </summary>
    public static readonly string ClearPlaceholderIdentitySql = $@"
        UPDATE DeviceRegistrations
        SET DeviceName = CASE WHEN {IsPlaceholderPredicate("DeviceName")} THEN NULL ELSE DeviceName END,
            DeviceModel = CASE WHEN {IsPlaceholderPredicate("DeviceModel")} THEN NULL ELSE DeviceModel END,
            ProductVersion = CASE WHEN {IsPlaceholderPredicate("ProductVersion")} THEN NULL ELSE ProductVersion END
        WHERE {IsPlaceholderPredicate("DeviceName")} OR {IsPlaceholderPredicate("DeviceModel")} OR {IsPlaceholderPredicate("ProductVersion")};
    ";
}
