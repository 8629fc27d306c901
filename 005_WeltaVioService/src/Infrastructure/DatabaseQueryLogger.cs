/*
 * Wraps a caller-supplied query delegate with debug logging of its database path, SQL and
 * parameters, then times it and picks a log level by how long it took. Failures are logged with
 * the elapsed time and rethrown unchanged. A separate method logs the database file's size and
 * last write time. All output goes through the base component's logging helpers, tagged with the
 * device.
 */
using System.Diagnostics;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Provides detailed query logging for database operations.
/// </summary>
public class DatabaseQueryLogger : ComponentBase
{
    public DatabaseQueryLogger(ILogger logger): base(logger, "DB Query")
    {
    }

    /// <summary>
    /// Logs the execution of a database query with timing and details.
    /// </summary>
    /// <typeparam name="T">The return type of the query.</typeparam>
    /// <param name="device">The device performing the query.</param>
    /// <param name="queryName">A descriptive name for the query.</param>
    /// <param name="databasePath">The database file path.</param>
    /// <param name="sql">The SQL query being executed.</param>
    /// <param name="parameters">Query parameters.</param>
    /// <param name="queryFunc">The function to execute the query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The query result.</returns>
    public async Task<T> ExecuteWithLoggingAsync<T>(
        Device device,
        string queryName,
        string databasePath,
        string sql,
        Dictionary<string, object?>? parameters,
        Func<Task<T>> queryFunc,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // The "N" format is 32 hex digits with no hyphens, so the first 8 give a short tag that
        // ties together every log line of one call; it is not guaranteed unique across calls.
        var queryId = Guid.NewGuid().ToString("N")[..8];

        LogDebug(device, "[{QueryId}] Starting {QueryName}", queryId, queryName);
        LogDebug(device, "[{QueryId}] Database: {Path}", queryId, databasePath);
        LogDebug(device, "[{QueryId}] SQL: {Sql}", queryId, sql);
        
        if (parameters is { Count: > 0 })
        {
            // Null values print as NULL, and others use their string form, so {@ChatId: 5, @Query:
            // null} becomes "@ChatId=5, @Query=NULL" in dictionary enumeration order.
            var paramStr = string.Join(", ", parameters.Select(kvp => $"{kvp.Key}={kvp.Value ?? "NULL"}"));
            LogDebug(device, "[{QueryId}] Parameters: {Parameters}", queryId, paramStr);
        }

        try
        {
            // The token is checked only once, before the delegate runs, and is not passed to
            // queryFunc, so cancelling during the query depends on the delegate itself.
            cancellationToken.ThrowIfCancellationRequested();
            
            LogDebug(device, "[{QueryId}] Executing query function...", queryId);
            var result = await queryFunc();
            
            LogDebug(device, "[{QueryId}] Query function completed", queryId);
            
            stopwatch.Stop();
            var durationMs = stopwatch.ElapsedMilliseconds;

            // Above 1000 ms logs a warning, 501 to 1000 ms logs info, and anything else logs
            // debug; for example, 750 ms and exactly 1000 ms both log at info.
            if (durationMs > 1000)
            {
                LogWarning(device, "[{QueryId}] SLOW QUERY - {QueryName} completed in {Duration}ms", queryId, queryName, durationMs);
            }
            else if (durationMs > 500)
            {
                LogInfo(device, "[{QueryId}] {QueryName} completed in {Duration}ms", queryId, queryName, durationMs);
            }
            else
            {
                LogDebug(device, "[{QueryId}] {QueryName} completed in {Duration}ms", queryId, queryName, durationMs);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // This catch and the SQLite one must come before the general Exception catch, so that
            // cancellation is logged as a warning and SQLite failures carry their error code.
            stopwatch.Stop();
            LogWarning(device, "[{QueryId}] {QueryName} was cancelled after {Duration}ms", queryId, queryName, stopwatch.ElapsedMilliseconds);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
        catch (Microsoft.Data.Sqlite.SqliteException sqliteEx)
        {
            stopwatch.Stop();
            LogException(sqliteEx, device, "[{QueryId}] {QueryName} failed after {Duration}ms - SQLite Error {ErrorCode}: {Message}",
                queryId, queryName, stopwatch.ElapsedMilliseconds, sqliteEx.SqliteErrorCode, sqliteEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            LogException(ex, device, "[{QueryId}] {QueryName} failed after {Duration}ms", queryId, queryName, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }

    /// <summary>
    /// Logs database file information.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="databasePath">The database file path.</param>
    public void LogDatabaseInfo(Device device, string databasePath)
    {
        try
        {
            // A missing file is only a debug message, not an error.
            if (!File.Exists(databasePath))
            {
                LogDebug(device, "Database file does not exist: {Path}", databasePath);
                return;
            }

            var fileInfo = new FileInfo(databasePath);
            LogDebug(device, "Database: {Path}, Size: {Size} bytes, Modified: {Modified}",
                databasePath, fileInfo.Length, fileInfo.LastWriteTimeUtc);
        }
        catch (Exception ex)
        {
            // Exceptions from the existence check or the file metadata read are logged here and
            // not rethrown.
            LogException(ex, device, "Error getting database info: {Path}", databasePath);
        }
    }
}
