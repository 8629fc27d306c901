using Microsoft.Data.Sqlite;
using WeltaVio.Core.Data;
using WeltaVio.Core.Interfaces;

namespace WeltaVio.Service.Data;

/// <summary>
/// Opens the device's database (weltavio.db) for the backup statistics tables, Backups and
/// BackupStateTimings, creating them from <see cref="AppSchemas"/> when they are not there yet
/// (a device can be backed up before its first extraction) and adding columns newer than the file.
/// </summary>
internal static class BackupStatsDatabase
{
    public static async Task<SqliteConnection> OpenAsync(IDevicePathResolver pathResolver, string udid, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        var path = pathResolver.GetDatabasePath(udid);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30,
        }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = AppSchemas.CreateBackupsTableSql + AppSchemas.CreateBackupsIndexesSql
                + AppSchemas.CreateBackupStateTimingsTableSql + AppSchemas.CreateBackupStateTimingsIndexesSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
            await BackupTableColumnEnsurer.EnsureAsync(connection, cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    public static string Date(DateTime value) => value.ToString("O");
}
