using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Service.Data;
using WeltaVio.Service.Interfaces;
using System.Collections.Concurrent;
using System.Data.Common;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
///     Provides database connection management with pooling and concurrent access control.
///     Uses dependency injection for proper instance isolation and testing support.
///
///     TRANSACTION COORDINATION PATTERN FOR RACE CONDITION PREVENTION:
///     The factory uses per-database semaphore locks (SemaphoreSlim) to prevent race conditions:
///
///     1. AcquireConnectionLockAsync() - Acquires exclusive lock for a specific database file
///     2. Multiple operations can share the same lock for atomic transactions
///     3. When the lock is disposed, the next waiting operation proceeds
///
///     USAGE PATTERN WITH SHARED CONNECTIONS:
///     await using (var lockHandle = await factory.AcquireConnectionLockAsync(dbPath))
///     {
///         // All operations using the same lock are atomic
///         var connection = await factory.GetConnectionAsync(dbPath);
///         using var cmd1 = connection.CreateCommand();
///         using var cmd2 = connection.CreateCommand();
///
///         // Execute both commands atomically (no race condition)
///         await cmd1.ExecuteNonQueryAsync();
///         await cmd2.ExecuteNonQueryAsync();
///     }
/// </summary>
public sealed class ScopedConnectionFactory : ComponentBase, IScopedConnectionFactory
{
    private readonly IConfigurationManager _configurationManager;
    private bool _disposed;

    public ScopedConnectionFactory(ILogger<ScopedConnectionFactory> logger, IConfigurationManager configurationManager)
        : base(logger, "Connection Factory")
    {
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        LogDebug("[DIAG] ScopedConnectionFactory created (scope={ScopeId})", _scopeId);
    }

    public async Task<SqliteConnection> GetConnectionAsync(string databasePath)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ScopedConnectionFactory));
        }

        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path cannot be null or whitespace", nameof(databasePath));
        }

        // Lock-free fast path; a cached connection is returned without touching the open lock.
        // One that a caller has closed (disposed) is replaced below.
        if (_connections.TryGetValue(databasePath, out var existing) && existing.State == System.Data.ConnectionState.Open)
        {
            return existing;
        }

        await _openConnectionLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have opened the same path
            // while this one waited.
            if (_connections.TryGetValue(databasePath, out existing) && existing.State == System.Data.ConnectionState.Open)
            {
                return existing;
            }

            LogDebug("[DIAG] Opening shared connection (scope={ScopeId}) for database: {DatabasePath}", _scopeId, databasePath);
            var connectionString = $"Data Source={databasePath};Mode=ReadWriteCreate";
            var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();

            // Apply the connection-level pragma policy, then set the configurable
            // busy_timeout on this shared connection.
            await MessageDatabasePragmaConfigurator.ApplyAsync(connection);

            // The busy timeout is read from configuration only when a connection is first opened;
            // later changes do not reach a cached connection.
            var serviceConfig = await _configurationManager.GetConfigurationAsync(CancellationToken.None);
            var busyTimeoutMs = serviceConfig.Storage.DatabaseBusyTimeoutMs;
            using var busyCmd = connection.CreateCommand();
            busyCmd.CommandText = $"PRAGMA busy_timeout = {busyTimeoutMs};";
            await busyCmd.ExecuteNonQueryAsync();
            LogDebug("Applied pragma policy and set busy_timeout={BusyTimeoutMs}ms on shared connection for {DatabasePath}", busyTimeoutMs, databasePath);

            _connections[databasePath] = connection;
            return connection;
        }
        finally
        {
            _openConnectionLock.Release();
        }
    }

    public async Task<IAsyncDisposable> AcquireConnectionLockAsync(string databasePath, CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ScopedConnectionFactory));
        }

        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path cannot be null or whitespace", nameof(databasePath));
        }

        // One semaphore per path string for the factory's lifetime; differently spelled paths to
        // the same file get separate locks.
        var semaphore = _connectionLocks.GetOrAdd(databasePath, _ => new SemaphoreSlim(1, 1));

        // A zero-timeout try first, so contention is logged before the real wait begins.
        var acquired = await semaphore.WaitAsync(0, cancellationToken);
        if (!acquired)
        {
            var record = WorkspaceCollision.Record(
                "db-handle",
                SurfaceKind.Database,
                Environment.CurrentDirectory,
                "an uncontended connection lock",
                databasePath,
                $"another caller in pid {Environment.ProcessId} holds this scope's lock");
            LogWarning("{CollisionLine}", record.ToLogLine());
            // Cancellation here throws OperationCanceledException and no lock handle is returned.
            await semaphore.WaitAsync(cancellationToken);
        }

        // The handle releases the semaphore once; disposing it again does nothing.
        return new ConnectionLock(semaphore);
    }

    public async Task CloseConnectionAsync(string databasePath)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ScopedConnectionFactory));
        }

        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path cannot be null or whitespace", nameof(databasePath));
        }

        // Removed before disposal so no new caller receives a connection that is being closed.
        if (_connections.TryRemove(databasePath, out var connection))
        {
            LogDebug("[DIAG] Closing connection to {DatabasePath} (scope={ScopeId}) to release WAL write locks", databasePath, _scopeId);
            try
            {
                await connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                // A failure while disposing is logged, not thrown; the entry is already gone from
                // the cache.
                LogException(ex, "Error closing connection to {DatabasePath}", databasePath);
            }

            LogDebug("[DIAG] Connection removed from cache - next GetConnectionAsync will create fresh connection");
        }
        else
        {
            LogDebug("No cached connection found for {DatabasePath} (scope={ScopeId})", databasePath, _scopeId);
        }
    }

    /// <summary>
    /// Repeat calls return at once. Connections close before semaphores are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        foreach (var connection in _connections.Values)
        {
            try
            {
                LogDebug("[DIAG] Closing connection to {Database} (scope={ScopeId})", connection.DataSource, _scopeId);
                await connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                LogException(ex, "Error disposing connection to {Database}", connection.DataSource);
            }
        }

        _connections.Clear();

        foreach (var semaphore in _connectionLocks.Values)
        {
            semaphore.Dispose();
        }

        _connectionLocks.Clear();
        _openConnectionLock.Dispose();

        _disposed = true;
    }

    private readonly ConcurrentDictionary<string, SqliteConnection> _connections = new();

    //
    // Per-database lock for serializing connection access.
    //
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _connectionLocks = new();

    //
    // Lock to guard single threading open/close of a connection.
    //
    private readonly SemaphoreSlim _openConnectionLock = new(1, 1);

    /// <summary>
    /// A short identifier for this factory instance's lifetime. Distinct instances produce distinct ids while
    /// one instance produces a stable one, so diagnostics can tell instances apart.
    /// </summary>
    private readonly string _scopeId = Guid.NewGuid().ToString("N")[..8];

    private sealed class ConnectionLock : IAsyncDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private int _released;

        public ConnectionLock(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public ValueTask DisposeAsync()
        {
            // Exchange makes release happen at most once even if disposal races across threads.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _semaphore.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}
