using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Initializes extraction database for device signaling extraction pipeline.
/// </summary>
public sealed class ExtractionDatabaseInitializer : ComponentBase, IExtractionDatabaseInitializer
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IDatabaseSchemaManager _schemaManager;
    private readonly IDevicePathResolver _devicePathResolver;

    public ExtractionDatabaseInitializer(
        IServiceScopeFactory serviceScopeFactory,
        IDatabaseSchemaManager schemaManager,
        IDevicePathResolver devicePathResolver,
        ILogger<ExtractionDatabaseInitializer> logger)
        : base(logger, "Extraction DB Init")
    {
        _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
        _schemaManager = schemaManager ?? throw new ArgumentNullException(nameof(schemaManager));
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
    }

    /// <inheritdoc />
    public async Task InitializeExtractionDatabaseAsync(
        Device device,
        CancellationToken cancellationToken)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        try
        {
            LogInfo(device, "Initializing extraction database for manual extraction");

            // Step 1: Create database schema (tables + indices)
            LogInfo(device, "Creating database schema");
            // The schema must exist before any table is copied into the extraction database.
            await _schemaManager.EnsureSchemaAsync(device);

            // Step 2: Copy iOS tables
            string extractionDbPath = _devicePathResolver.GetDatabasePath(device.Udid);
            string backupPath = _devicePathResolver.GetBackupPath(device.Udid);

            // Each backup file is looked up by its hashed name, not by its real file name.
            string chatStoragePath = GetIOSBackupFilePath(
                backupPath,
                "3d0d7e5fb2ce288813306e4d4636395e047a3d28");

            string addressBookPath = GetIOSBackupFilePath(
                backupPath,
                "31bb7ba8914766d4ba40d6dfb6113c8b614be442");

            // Resolve hashed AddressBookImages filename (optional — skip if not present)
            string addressBookImagesCandidate = GetIOSBackupFilePath(
                backupPath,
                "cd6702cea29fe89cf280a76794405adb17f9a0ee");

            // The images database is optional and its absence is not an error; a null path tells
            // the copier to skip that table set.
            string? resolvedAddressBookImagesPath = File.Exists(addressBookImagesCandidate)
                ? addressBookImagesCandidate
                : null;

            // Pooling is off so that disposing the connection really closes the database file and
            // no pooled handle keeps it open afterwards.
            await using SqliteConnection WeltaVioDb = new($"Data Source={extractionDbPath};Mode=ReadWriteCreate;Pooling=False");
            await WeltaVioDb.OpenAsync(cancellationToken);
            // All copied iOS tables share one transaction, so a failure or cancellation before the
            // commit leaves none of the copies behind.
            await using SqliteTransaction transaction = WeltaVioDb.BeginTransaction();

            using IServiceScope scope = _serviceScopeFactory.CreateScope();
            // The copier comes from a fresh scope, so any scoped services it depends on are
            // released when this method returns.
            IIosTableCopier iosTableCopier = scope.ServiceProvider.GetRequiredService<IIosTableCopier>();

            LogInfo(device, "Copying iOS tables (ChatStorage + AddressBook + AddressBookImages={HasImages}) with ios_ prefix",
                resolvedAddressBookImagesPath is not null);

            await iosTableCopier.CopyIosTablesAsync(
                WeltaVioDb,
                chatStoragePath,
                addressBookPath,
                resolvedAddressBookImagesPath,
                transaction,
                cancellationToken);

            await transaction.CommitAsync(cancellationToken);
            LogInfo(device, "Extraction database initialization completed successfully");
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to initialize extraction database");
            // The failure is logged with the device context and then rethrown unchanged, so the
            // caller still decides what happens next.
            throw;
        }
    }

    /// <summary>
    /// Gets local path to an iOS backup file using hash-based directory structure.
    /// iOS backup structure: {first 2 chars of hash}/{hash}
    /// </summary>
    /// <param name="backupPath">Local path to iOS backup</param>
    /// <param name="fileHash">File hash (filename)</param>
    /// <returns>Full local path to backup file</returns>
    private static string GetIOSBackupFilePath(string backupPath, string fileHash)
    {
        // Hashes shorter than two characters cannot supply the subdirectory name, so they are
        // rejected before slicing.
        if (string.IsNullOrEmpty(fileHash) || fileHash.Length < 2)
        {
            throw new ArgumentException("File hash must be at least 2 characters", nameof(fileHash));
        }

        string hashPrefix = fileHash[..2];  // First 2 characters
        // For example, hash "ab12…" under backup root R resolves to R/ab/ab12….
        return Path.Combine(backupPath, hashPrefix, fileHash);
    }
}
