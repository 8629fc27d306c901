using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Base class for device repositories.
/// </summary>
/// <remarks>
/// Connection lifecycle:
/// - READ methods: Use <see cref="GetConnection"/> directly. It does not cache or manage opened connections, returning
/// a new connection each time. The caller is responsible for disposing the connection as soon as possible.
/// Writes using a second connection (e.g. via `using var writeConnection = GetConnection()`)
/// are safe and expected. They are short-lived write transactions and do not interfere with the read lifecycle above
/// because the connection is disposed as soon as the out-of-band write completes.
/// - WRITE methods: Use <see cref="GetConnectionAsync"/> + <see cref="IScopedConnectionFactory.AcquireConnectionLockAsync"/> together. The lock yields
/// one database connection shared by all SqliteCommands until disposed. <see cref="CloseConnectionAsync"/> closes the connection after
/// the lock is disposed.
/// </remarks>
public class Repository : ComponentBase, IDisposable
{
    private readonly IDeviceContextAccessor _contextAccessor;
    private readonly IScopedConnectionFactory _connectionFactory;
    private bool _disposed;

    /// <summary>
    /// Queries taking longer than this are logged as warnings whatever the log level.
    /// </summary>
    protected const int SlowQueryThresholdMs = 1000;

    public Repository(IDeviceContextAccessor contextAccessor, IScopedConnectionFactory connectionFactory, Microsoft.Extensions.Logging.ILogger logger, string repoName)
        : base(logger, repoName)
    {
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <summary>
    /// The device this repository is operating on. Resolved from DeviceContext at each access.
    /// </summary>
    protected Device Device
    {
        get
        {
            // The device is resolved on every access, so one repository instance follows whichever
            // context is current.
            var device = _contextAccessor.Current?.Device;
            return device ?? throw new InvalidOperationException(
                "DeviceContext not set. Ensure StateMachineFactory sets context before resolving repositories.");
        }
    }

    /// <summary>
    /// Convenience accessor for the device udid.
    /// </summary>
    protected string Udid => Device.Udid;

    /// <summary>
    /// Gets the scoped database connection from the context.
    /// </summary>
    /// <remarks>Ensure <see cref="AcquireConnectionLockAsync"/> is used in addition to this method for any repository write operations.
    /// The connection lifecycle is managed by the connection factory, so multiple calls to this method will return the same connection
    /// until the connection is closed. For read-only operations, consider using <see cref="GetConnection"/>
    /// to get a fresh connection each time.</remarks>
    protected async Task<SqliteConnection> GetConnectionAsync()
    {
        var dbPath = Device.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            throw new InvalidOperationException(
                $"Device.DatabasePath is not set for device {Device.Udid}. " +
                "Ensure BackupOrchestrator populates DatabasePath.");
        }

        var connection = await _connectionFactory.GetConnectionAsync(dbPath);
        return connection;
    }

    /// <inheritdoc cref="IScopedConnectionFactory.AcquireConnectionLockAsync"/>
    protected Task<IAsyncDisposable> AcquireConnectionLockAsync(CancellationToken cancellationToken)
    {
        var dbPath = Device.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            throw new InvalidOperationException(
                $"Device.DatabasePath is not set for device {Device.Udid}. " +
                "Ensure BackupOrchestrator populates DatabasePath.");
        }

        return _connectionFactory.AcquireConnectionLockAsync(dbPath, cancellationToken);
    }

    /// <inheritdoc cref="IScopedConnectionFactory.CloseConnectionAsync"/>
    protected async Task CloseConnectionAsync()
    {
        var dbPath = Device.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            return;
        }

        await _connectionFactory.CloseConnectionAsync(dbPath);
    }

    /// <summary>
    /// Gets a new database connection for the active DeviceContext.
    /// </summary>
    /// <remarks>
    /// This method does not cache the connection, meaning that it does not acquire a lock
    /// during its lifecycle. This can be problematic if multiple threads are trying to write using this method simultaneously.
    /// The caller is responsible for disposing the connection as soon as possible, and should not rely on this connection
    /// for long-running operations or operations that require a consistent state across multiple calls.
    /// Returns null when there is no active context or no database file.
    /// </remarks>
    /// <param name="readOnly">Opens the database in read-only mode when true.</param>
    protected SqliteConnection? GetConnection(bool readOnly = false)
    {
        var context = _contextAccessor.Current;
        if (context is null)
        {
            // Device cannot be used here because its getter throws when no context is set.
            LogWarning(Device.Empty, "No active DeviceContext. Cannot create database connection.");
            return null;
        }

        var dbPath = context.Device.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            LogWarning(context.Device, "Device.DatabasePath is not set. Cannot create database connection.");
            return null;
        }

        // Checked up front because opening a missing file would create an empty database in
        // ReadWrite mode.
        if (!File.Exists(dbPath))
        {
            LogWarning(context.Device, "Database file not found at {Path}. No backup has been extracted yet.", dbPath);
            return null;
        }

        var mode = readOnly ? "ReadOnly" : "ReadWrite";
        // The connection is returned unopened; the caller opens it and owns its disposal.
        return new SqliteConnection($"Data Source={dbPath};Mode={mode}");
    }

    /// <summary>
    /// Executes a query asynchronously and returns a single result.
    /// </summary>
    /// <remarks>
    /// Expects the filter logic to be bundled in the ByIdQuery.GetCommand;
    /// maps the result to a dto; passing in the cancellation token.
    /// Note: This method does not cache the connection, meaning that it does not acquire a lock.
    /// </remarks>
    public async Task<TResult?> ExecuteQueryAsync<TResult>(ByIdQuery<TResult> query, CancellationToken cancellationToken,
        Func<TResult, string>? logFunc = null)
    {
        TResult? result = default;
        using var conn = GetConnection(readOnly: true);
        if (conn is null) return result;

        await conn.OpenAsync(cancellationToken);
        ExecutePragma(conn);

        // Create Sqlite command specifically for the current filter and sorting status/ get data
        using var command = query.GetCommand(conn);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var read = await reader.ReadAsync(cancellationToken);
        if (read)
        {
            result = query.MapResult(reader);
        }
        else
        {
            // A missing row returns default rather than throwing.
            LogWarning(Device, "{Query} with Id {Id}: record not found", query.GetType().Name, query.Request.Id);
        }

        return result;
    }

    /// <summary>
    /// Executes a count query asynchronously and returns the count.
    /// </summary>
    /// <remarks>
    /// Expects the filter logic to be bundled in the CountQuery.GetCommand;
    /// passing in the cancellation token.
    /// Note: This method does not cache the connection, meaning that it does not acquire a lock.
    /// </remarks>
    public async Task<int> ExecuteQueryAsync(CountQuery query, CancellationToken cancellationToken)
    {
        int count = 0;
        using var conn = GetConnection(readOnly: true);
        if (conn is null) return count;

        await conn.OpenAsync(cancellationToken);
        ExecutePragma(conn);

        // Create Sqlite command specifically for the current filter and sorting status/ get data
        using var command = query.GetCommand(conn);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var read = await reader.ReadAsync(cancellationToken);
        if (read)
        {
            // Only the first column of the first row is read. A NULL there makes GetInt32 throw.
            count = reader.GetInt32(0);
        }

        return count;
    }

    /// <summary>
    /// Executes a query asynchronously and returns the data.
    /// </summary>
    /// <remarks>
    /// Expects the filter and pagination logic to be bundled in the PagedQuery.GetCommand;
    /// maps the result to a dto; passing in the cancellation token.
    /// Note: This method does not cache the connection, meaning that it does not acquire a lock.
    /// </remarks>
    /// <exception cref="ArgumentException">The page size is not positive.</exception>
    public async Task<List<TResult>> ExecuteQueryAsync<TResult>(PagedQuery<TResult> query, CancellationToken cancellationToken,
        Func<TResult, string>? logFunc = null)
    {
        // Checked before any connection is opened. A zero size would give LIMIT 0, and SQLite
        // treats a negative LIMIT as no limit.
        if (query.Request.PageSize <= 0)
        {
            throw new ArgumentException("Page size must be positive", nameof(query));
        }

        List<TResult> results = new();
        using var conn = GetConnection(readOnly: true);
        if (conn is null) return results;

        await conn.OpenAsync(cancellationToken);
        ExecutePragma(conn);

        // Create Sqlite command specifically for the current filter and sorting status/ get data
        using var command = query.GetCommand(conn);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            results.Add(query.MapResult(reader));
        }

        if (logFunc is not null)
        {
            // Row numbers in the log continue across pages, starting at 1 for the first row of the
            // page.
            int startIndex = query.Request.PageIndex * query.Request.PageSize;

            // print the query
            LogDebug(Device, command.CommandText);
            foreach (SqliteParameter param in command.Parameters)
            {
                LogDebug(Device, "Parameter {name} = {value}", param.ParameterName, param.Value);
            }

            // Log the rows that came back.
            foreach (var result in results)
            {
                LogDebug(Device, "{0,4} {1}", ++startIndex, logFunc(result));
            }
        }

        return results;
    }

    protected async Task<List<T>> ExecuteReaderAsync<T>(SqliteCommand command, string queryName, Func<SqliteDataReader, T> map, CancellationToken cancellationToken = default)
    {
        var started = LogQueryStarting(command, queryName);
        var results = new List<T>();
        // The reader is created before the try, so an exception from ExecuteReaderAsync has
        // nothing to dispose.
        var reader = await command.ExecuteReaderAsync(cancellationToken);
        try
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                results.Add(map(reader));
            }
            // Timing is logged only on success; a failing or cancelled query is not recorded.
            LogQueryCompleted(queryName, started);
            return results;
        }
        finally
        {
            if (reader is not null)
            {
                await reader.DisposeAsync();
            }
        }
    }

    protected async Task<T?> ExecuteSingleAsync<T>(SqliteCommand command, string queryName, Func<SqliteDataReader, T> map, CancellationToken cancellationToken = default)
    {
        var started = LogQueryStarting(command, queryName);
        var reader = await command.ExecuteReaderAsync(cancellationToken);
        try
        {
            T? result = await reader.ReadAsync(cancellationToken) ? map(reader) : default;
            LogQueryCompleted(queryName, started);
            return result;
        }
        finally
        {
            if (reader is not null)
            {
                await reader.DisposeAsync();
            }
        }
    }

    protected async Task<int> ExecuteNonQueryAsync(SqliteCommand command, string queryName, CancellationToken cancellationToken = default)
    {
        var started = LogQueryStarting(command, queryName);
        int rowsAffectedCount = await command.ExecuteNonQueryAsync(cancellationToken);
        LogQueryCompleted(queryName, started);
        return rowsAffectedCount;
    }

    protected async Task<object> ExecuteScalarAsync(SqliteCommand command, string queryName, CancellationToken cancellationToken = default)
    {
        var started = LogQueryStarting(command, queryName);
        object result = await command.ExecuteScalarAsync(cancellationToken);
        LogQueryCompleted(queryName, started);
        return result;
    }

    private long LogQueryStarting(SqliteCommand command, string queryName)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            LogDebug(Device, "{QueryName} SQL: {Sql}", queryName, command.CommandText);
            foreach (SqliteParameter param in command.Parameters)
            {
                LogDebug(Device, "{QueryName} parameter {Name} = {Value}", queryName, param.ParameterName, param.Value);
            }
        }

        // A raw timestamp is used so the elapsed time does not depend on a Stopwatch instance.
        return Stopwatch.GetTimestamp();
    }

    private void LogQueryCompleted(string queryName, long startedTimestamp)
    {
        // The elapsed time is cut down to whole milliseconds, so 1000.9 ms counts as 1000 and is
        // not slow.
        var elapsedMs = (long)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
        if (elapsedMs > SlowQueryThresholdMs)
        {
            LogWarning(Device, "SLOW QUERY - {QueryName} completed in {Duration}ms", queryName, elapsedMs);
            return;
        }

        if (Logger.IsEnabled(LogLevel.Debug))
        {
            LogDebug(Device, "{QueryName} completed in {Duration}ms", queryName, elapsedMs);
        }
    }

    /// <summary>
    /// Contains the PRAGMA optimization calls that only need to be done once.
    /// </summary>
    protected void ExecutePragma(SqliteConnection conn)
    {
        var prep = @"PRAGMA busy_timeout = 5000;
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
    ";
        using var prepCommand = new SqliteCommand(prep, conn);
        prepCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Executes a non-query SQL statement on the device's cached connection.
    /// Used to execute data cleanup commands
    /// (e.g. UPDATE Handle SET person_centric_id) without bypassing DI.
    /// </summary>
    /// <param name="sql">The SQL statement to execute.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="commandTimeout">Command timeout in seconds.</param>
    /// <returns>The number of rows affected.</returns>
    protected async Task<int> ExecuteSqlAsync(string sql, CancellationToken cancellationToken, int commandTimeout = 120)
    {
        // The cached connection is used as-is, so it is not disposed here. Callers writing through
        // it should hold AcquireConnectionLockAsync.
        var conn = await GetConnectionAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = commandTimeout;
        cmd.CommandText = sql;
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs a repository operation against the device's cached connection.
    /// </summary>
    protected async Task<TResult> WithConnectionAsync<TResult>(Func<SqliteConnection, Task<TResult>> operation)
    {
        var conn = await GetConnectionAsync();
        return await operation(conn);
    }

    /// <summary>
    /// Only marks the instance; connections are owned by their callers or by the factory.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
    }
}
