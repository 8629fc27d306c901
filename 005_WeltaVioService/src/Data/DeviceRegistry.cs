using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Data;

/// <summary>
/// SQLite-based device registry for managing device-user ownership associations.
/// </summary>
public class DeviceRegistry : IDeviceRegistry
{
    /// <summary>
    /// One connection is shared by every method, so all command use is serialized through _lock;
    /// SqliteConnection is not safe for concurrent use.
    /// </summary>
    private readonly SqliteConnection _connection;
    private bool _disposed;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceRegistry"/> class.
    /// </summary>
    /// <param name="databasePath">Path to the SQLite database file.</param>
    /// <exception cref="ArgumentException">Thrown when database path is null or whitespace.</exception>
    public DeviceRegistry(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Database path cannot be null or whitespace.", nameof(databasePath));

        // Shared cache lets other connections to the same file in this process see one cache;
        // ReadWriteCreate creates the file on first open.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        _connection = new SqliteConnection(connectionString);
        // The connection is opened here and held until Dispose, so a bad path or locked file fails
        // at construction rather than on first query.
        _connection.Open();
    }

    /// <summary>
    /// Initializes the database schema. Must be called before any other operations.
    /// </summary>
    public void InitializeDatabase()
    {
        // Schema creation must run before any query; other methods do not create the table
        // themselves.
        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.CreateTableSql;
            command.ExecuteNonQuery();

            // Null out identity columns that hold placeholder values or fake identifiers
            // (containing "@", "-supportsRP-" or "_apple-mobdev2"). Idempotent; rows holding
            // valid stored names are never touched.
            using var cleanupCommand = _connection.CreateCommand();
            // Runs after CREATE TABLE so the table is guaranteed to exist; rerunning on every
            // start is harmless because cleaned rows no longer match the predicate.
            cleanupCommand.CommandText = DeviceRegistryConstants.ClearPlaceholderIdentitySql;
            cleanupCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Registers a device or updates its registration if it already exists.
    /// </summary>
    /// <param name="registration">The device registration data.</param>
    /// <exception cref="ArgumentNullException">Thrown when registration is null.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public void RegisterDevice(DeviceRegistration registration)
    {
        if (registration == null)
            throw new ArgumentNullException(nameof(registration));

        ThrowIfDisposed();

        lock (_lock)
        {
            // Only SqliteException is wrapped; the message carries the UDID so a constraint
            // failure such as a null OwnerSid can be traced to a device.
            try
            {
                using var insertCommand = _connection.CreateCommand();
                insertCommand.CommandText = DeviceRegistryConstants.UpsertSql;
                DeviceRegistryMapper.AddParameters(insertCommand, registration);
                insertCommand.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                throw new InvalidOperationException($"Failed to register device {registration.DeviceUdid}.", ex);
            }
        }
    }

    /// <summary>
    /// Gets a device registration by UDID.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <returns>The device registration or null if not found.</returns>
    /// <exception cref="ArgumentException">Thrown when UDID is null or whitespace.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public DeviceRegistration GetDevice(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(udid));

        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.SelectSql;
            command.Parameters.AddWithValue("@DeviceUdid", udid);

            using var reader = command.ExecuteReader();
            // DeviceUdid is the primary key, so at most one row can match and a single Read is
            // enough.
            if (reader.Read())
                return DeviceRegistryMapper.ReadDeviceRegistration(reader);

            return null;
        }
    }

    /// <summary>
    /// Gets all devices owned by a specific user (by SID).
    /// </summary>
    /// <param name="ownerSid">The Windows SID of the device owner.</param>
    /// <returns>List of device registrations owned by the user. Empty list if none found.</returns>
    /// <exception cref="ArgumentException">Thrown when SID is null or whitespace.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public List<DeviceRegistration> GetDevicesBySid(string ownerSid)
    {
        if (string.IsNullOrWhiteSpace(ownerSid))
            throw new ArgumentException("Owner SID cannot be null or whitespace.", nameof(ownerSid));

        ThrowIfDisposed();

        lock (_lock)
        {
            // Returns an empty list, not null, when the owner has no devices; rows come newest
            // first by CreatedAt.
            var devices = new List<DeviceRegistration>();

            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.SelectBySidSql;
            command.Parameters.AddWithValue("@OwnerSid", ownerSid);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                devices.Add(DeviceRegistryMapper.ReadDeviceRegistration(reader));
            }

            return devices;
        }
    }

    /// <summary>
    /// Checks if a device is owned by a specific user.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="ownerSid">The Windows SID of the user.</param>
    /// <returns>True if the device is owned by the user; false otherwise.</returns>
    /// <exception cref="ArgumentException">Thrown when parameters are null or whitespace.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public bool IsDeviceOwnedBy(string udid, string ownerSid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(udid));
        if (string.IsNullOrWhiteSpace(ownerSid))
            throw new ArgumentException("Owner SID cannot be null or whitespace.", nameof(ownerSid));

        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.CheckOwnershipSql;
            command.Parameters.AddWithValue("@DeviceUdid", udid);
            command.Parameters.AddWithValue("@OwnerSid", ownerSid);

            // SQLite returns COUNT as a 64-bit integer, so the cast is to long; the primary key
            // keeps the count at 0 or 1.
            var count = (long)command.ExecuteScalar();
            return count > 0;
        }
    }

    /// <summary>
    /// Updates the device metadata (name, model, version).
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="deviceName">The device name.</param>
    /// <param name="deviceModel">The device model.</param>
    /// <param name="productVersion">The product version.</param>
    /// <exception cref="ArgumentException">Thrown when UDID is null or whitespace.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public void UpdateDeviceIdentity(
        string udid,
        string deviceName,
        string deviceModel,
        string productVersion)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(udid));

        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.UpdateIdentitySql;
            command.Parameters.AddWithValue("@DeviceUdid", udid);
            // Never blank a previously-known name/model with a placeholder — treat it as NULL so the
            // COALESCE in the UPDATE keeps the existing good value.
            command.Parameters.AddWithValue("@DeviceName", (object?)NormalizeIdentityField(deviceName) ?? DBNull.Value);
            // Each field is normalized independently, so a call carrying a real name but a
            // placeholder model updates only the name.
            command.Parameters.AddWithValue("@DeviceModel", (object?)NormalizeIdentityField(deviceModel) ?? DBNull.Value);
            command.Parameters.AddWithValue("@ProductVersion", (object?)NormalizeIdentityField(productVersion) ?? DBNull.Value);
            // Round-trip "O" format keeps timestamps sortable as text and parseable back to
            // DateTime.
            command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("O"));

            // Unlike UpdateLastBackupTime, an unknown UDID is not reported here; zero rows
            // affected is silently accepted.
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Updates the last backup time for a device.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="backupTime">The backup timestamp.</param>
    /// <exception cref="ArgumentException">Thrown when UDID is null or whitespace.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the device is not registered.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public void UpdateLastBackupTime(string udid, DateTime backupTime)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(udid));

        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.UpdateBackupTimeSql;
            command.Parameters.AddWithValue("@DeviceUdid", udid);
            // The caller's DateTime is written as given, so its Kind decides whether the stored
            // text carries a UTC or local offset.
            command.Parameters.AddWithValue("@LastBackupTime", backupTime.ToString("O"));
            command.Parameters.AddWithValue("@UpdatedAt", DateTime.UtcNow.ToString("O"));

            var rowsAffected = command.ExecuteNonQuery();
            // Zero rows means no registration exists for this UDID, which is surfaced as an error
            // rather than ignored.
            if (rowsAffected == 0)
                throw new InvalidOperationException($"Device {udid} not found in registry.");
        }
    }

    /// <summary>
    /// Deletes a device registration.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <returns>True if the device was deleted; false if not found.</returns>
    /// <exception cref="ArgumentException">Thrown when UDID is null or whitespace.</exception>
    /// <exception cref="ObjectDisposedException">Thrown when the object has been disposed.</exception>
    public bool DeleteDevice(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(udid));

        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeviceRegistryConstants.DeleteSql;
            command.Parameters.AddWithValue("@DeviceUdid", udid);

            var rowsAffected = command.ExecuteNonQuery();
            // Deleting an unknown UDID returns false instead of throwing, so repeated deletes are
            // harmless.
            return rowsAffected > 0;
        }
    }

    /// <summary>
    /// Checks if a device is registered and owned by the specified user (async version).
    /// </summary>
    public Task<bool> IsDeviceOwnedByAsync(Device device, string userSid, CancellationToken cancellationToken = default)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(device));

        // Runs synchronously on the caller's thread; the token is not observed, and userSid is
        // validated by IsDeviceOwnedBy.
        return Task.FromResult(IsDeviceOwnedBy(device.Udid, userSid));
    }

    /// <summary>
    /// Registers a device for a specific user (async version).
    /// </summary>
    public Task RegisterDeviceAsync(Device device, string userSid, CancellationToken cancellationToken = default)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace.", nameof(device));

        // Infrastructure fallback: callers that reach this interface-backed path without
        // a resolved backup target still persist a non-null BackupPath to satisfy the
        // SQLite NOT NULL constraint. Callers with a real target path should not rely on
        // this fallback.
        var registration = new DeviceRegistration
        {
            DeviceUdid = device.Udid,
            OwnerUsername = Environment.UserName,
            OwnerSid = userSid,
            BackupPath = string.Empty,
            // Real identity flows through this path so the registry persists the device
            // name/model/version; UpsertSql's COALESCE keeps the stored value when the incoming
            // one is NULL.
            DeviceName = NormalizeIdentityField(device.DeviceName),
            DeviceModel = NormalizeIdentityField(device.DeviceModel),
            ProductVersion = NormalizeIdentityField(device.ProductVersion),
            AutoBackupEnabled = true,
            LastBackupTime = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // Goes through the upsert, so re-registering a known device overwrites owner, backup path
        // and last backup time, with LastBackupTime reset to NULL.
        RegisterDevice(registration);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Normalizes an identity field for registry persistence, delegating to
    /// <c>DeviceDisplayName.NormalizeIdentityForPersistence</c>; values it rejects are
    /// written as SQL NULL rather than placeholder text.
    /// </summary>
    private static string? NormalizeIdentityField(string? value)
        => DeviceDisplayName.NormalizeIdentityForPersistence(value);

    /// <summary>Test-only raw seed of a device row — intentionally bypasses name normalization so
    /// a test can inject a row holding placeholder identity values. Never use from production code.</summary>
    internal void InsertRawIdentityForTest(string udid, string? deviceName, string? deviceModel, string? productVersion, DateTime timestamp)
    {
        // The fixed owner and path values let a test seed rows whose identity columns bypass
        // normalization so the cleanup SQL can be exercised.
        ThrowIfDisposed();

        lock (_lock)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO DeviceRegistrations
                    (DeviceUdid, OwnerUsername, OwnerSid, BackupPath, DeviceName, DeviceModel, ProductVersion, AutoBackupEnabled, LastBackupTime, CreatedAt, UpdatedAt)
                VALUES
                    (@DeviceUdid, 'testuser', 'S-1-5-21-1234567890-123456789-123456789-1000', 'C:\Backups\poison', @DeviceName, @DeviceModel, @ProductVersion, 1, NULL, @Now, @Now);";
            command.Parameters.AddWithValue("@DeviceUdid", udid);
            command.Parameters.AddWithValue("@DeviceName", (object?)deviceName ?? DBNull.Value);
            command.Parameters.AddWithValue("@DeviceModel", (object?)deviceModel ?? DBNull.Value);
            command.Parameters.AddWithValue("@ProductVersion", (object?)productVersion ?? DBNull.Value);
            command.Parameters.AddWithValue("@Now", timestamp.ToString("O"));
            command.ExecuteNonQuery();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DeviceRegistry));
    }

    /// <summary>
    /// Disposes the DeviceRegistry and releases database resources.
    /// </summary>
    public void Dispose()
    {
        // Dispose is idempotent; a second call does nothing, and later calls to other methods
        // throw ObjectDisposedException.
        if (!_disposed)
        {
            _connection?.Dispose();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
