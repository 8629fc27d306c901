using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Copies iOS tables into staging inside the caller's transaction, so a rollback discards the
/// partial copy.
/// </summary>
public interface IIosTableCopier
{
    /// <summary>
    /// Copies iOS tables into WeltaVio's staging tables within the supplied transaction.
    /// </summary>
    Task CopyIosTablesAsync(
        SqliteConnection WeltaVioDb,
        string chatStoragePath,
        string addressBookPath,
        string addressBookImagesPath,
        SqliteTransaction transaction,
        CancellationToken cancellationToken);
}
