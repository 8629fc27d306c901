using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Thin orchestration wrapper around <see cref="WeltaVio.Core.Services.ExtractionReportWriter"/>
/// that handles all pre-report data collection: live database count queries,
/// checkpoint mapping, and MessageExtractionReport construction.
/// </summary>
public sealed class ExtractionReportWriter : ComponentBase, IExtractionReportWriter
{
    private readonly Core.Services.ExtractionReportWriter _diskWriter;
    private readonly IDevicePathResolver _pathResolver;
    private readonly INotificationDeviceNameResolver _deviceNameResolver;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtractionReportWriter"/> class.
    /// </summary>
    /// <param name="diskWriter">
    /// Existing disk writer. This writer delegates the actual I/O to it.
    /// </param>
    /// <param name="pathResolver">Resolver for database and per-device report paths.</param>
    /// <param name="deviceNameResolver">Resolver for the human-readable device display name.</param>
    /// <param name="logger">Logger for diagnostics.</param>
    public ExtractionReportWriter(
        Core.Services.ExtractionReportWriter diskWriter,
        IDevicePathResolver pathResolver,
        INotificationDeviceNameResolver deviceNameResolver,
        ILogger<ExtractionReportWriter> logger)
        : base(logger, "ExtractionReport")
    {
        _diskWriter = diskWriter ?? throw new ArgumentNullException(nameof(diskWriter));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _deviceNameResolver = deviceNameResolver ?? throw new ArgumentNullException(nameof(deviceNameResolver));
    }

    /// <inheritdoc/>
    public async Task WriteReportAsync(DeviceContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        var device = context.Device;
        // Report writing is entirely optional: an absent result, or any failure below, is logged
        // and never propagated to the state handler.
        var extractionResult = context.ExtractionResult;

        // Nothing to write when extraction result is absent (e.g. crash-recovery path)
        if (extractionResult is null)
        {
            LogInfo(device, "No extraction result available - skipping report generation");
            return;
        }

        try
        {
            // Collect live counts from the local database before building the report
            var (orphanedCount, placeholderConversationCount) =
                await QueryOrphanedAndPlaceholderCountsAsync(device, cancellationToken);

            // Build the fully-populated MessageExtractionReport
            var report = BuildReport(context, extractionResult, orphanedCount, placeholderConversationCount);

            // Delegate file I/O to the existing disk writer
            await _diskWriter.WriteReportAsync(report, device);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to write extraction report");
        }
    }

    /// <summary>Opens a temporary connection to the device database and counts rows that
    /// represent orphaned messages (<c>ChatId LIKE 'orphaned_%'</c>) and placeholder
    /// conversations (<c>Chats.DisplayName = 'Unknown Chat'</c>).</summary>
    private async Task<(int Orphaned, int Placeholder)> QueryOrphanedAndPlaceholderCountsAsync(
        global::WeltaVio.Devices.Contracts.Models.Device device,
        CancellationToken cancellationToken)
    {
        int orphanedCount = 0;
        int placeholderConversationCount = 0;

        try
        {
            var dbPath = _pathResolver.GetDatabasePath(device.Udid);

            // A missing database file yields zero counts instead of an open error, because
            // read-only mode will not create the file.
            if (!System.IO.File.Exists(dbPath))
            {
                return (orphanedCount, placeholderConversationCount);
            }

            await using var localDb = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
            await localDb.OpenAsync(cancellationToken);

            // Count messages whose synthetic chatId marks them as orphaned from their real thread
            orphanedCount = await CountOrZeroAsync(
                localDb,
                "SELECT COUNT(*) FROM Messages WHERE ChatId LIKE 'orphaned_%'",
                cancellationToken);

            // Count conversations flagged as placeholder (displayName default from the message handler)
            placeholderConversationCount = await CountOrZeroAsync(
                localDb,
                "SELECT COUNT(*) FROM Chats WHERE DisplayName = 'Unknown Chat'",
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Count queries are best-effort - a failure must not abort report writing
            LogWarning(device, "Failed to query database for orphaned/placeholder counts: {ErrorMessage}", ex.Message);
        }

        return (orphanedCount, placeholderConversationCount);
    }

    private static async Task<int> CountOrZeroAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            var result = await cmd.ExecuteScalarAsync(cancellationToken);
            // Convert.ToInt32 turns a DBNull or null scalar into 0. An SQLite error, such as a
            // missing table, also yields 0, so each count fails on its own.
            return Convert.ToInt32(result);
        }
        catch (SqliteException)
        {
            return 0;
        }
    }

    /// <summary>Constructs a fully-populated <see cref="MessageExtractionReport"/>
    /// from the extraction context and live database counts.</summary>
    private MessageExtractionReport BuildReport(
        DeviceContext context,
        Models.ExtractionResult extractionResult,
        int orphanedCount,
        int placeholderConversationCount)
    {
        var device = context.Device;
        // A single timestamp is used for both CompletedAt and the duration, so the two always
        // agree.
        var nowUtc = DateTime.UtcNow;

        return new MessageExtractionReport
        {
            // Device identification
            DeviceUdid = device.Udid,
            DeviceName = _deviceNameResolver.ResolveDisplayName(device) ?? device.DeviceName,

            // Timing
            StartedAt = context.PreparingPhaseStartTime ?? context.Run.StartedUtc,
            CompletedAt = nowUtc,
            DurationSeconds = (nowUtc - (context.PreparingPhaseStartTime ?? context.Run.StartedUtc)).TotalSeconds,

            // Overall result
            Result = extractionResult.WasCancelled
                ? "Cancelled"
                : extractionResult.Success
                    ? "Success"
                    : "Failed",

            ErrorMessage = extractionResult.ErrorMessage,

            // Message statistics
            Messages = new MessageStatistics
            {
                // Extracted counts all new + updated rows committed this run
                Extracted = (int)extractionResult.MessagesAdded + (int)extractionResult.MessagesUpdated,
                Inserted = (int)extractionResult.MessagesAdded,
                Updated = (int)extractionResult.MessagesUpdated,
                Unchanged = 0,
                Skipped = 0,
                Orphaned = orphanedCount,
            },

            // Placeholder counts
            Placeholders = new PlaceholderStatistics
            {
                Conversations = placeholderConversationCount,
                // Contacts added during this extraction run
                Contacts = (int)extractionResult.ContactsAdded,
            },

            // Foreign key violation report: defaults to no violations, with empty sample lists.
            ForeignKeyViolations = new ForeignKeyViolationReport
            {
                TotalCount = 0,
                ConversationViolations = 0,
                SenderViolations = 0,
                Samples = new List<ForeignKeyViolationSample>(),
                UniqueSenderIds = new List<string>(),
            },

            // Checkpoint section: the checkpoint the run resumed from, or a freshly generated ID.
            Checkpoint = new CheckpointInfo
            {
                CheckpointId = extractionResult.ResumedFromCheckpointId ?? Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.UtcNow,
            },
        };
    }
}
