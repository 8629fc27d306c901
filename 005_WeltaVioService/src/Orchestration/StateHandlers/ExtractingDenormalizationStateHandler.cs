using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles the Denormalization state of the extraction workflow.
/// </summary>
public sealed class ExtractingDenormalizationStateHandler : StateHandlerBase
{
    /// <summary>
    /// Number of chats processed per batch when building the enhanced chat list.
    /// </summary>
    private const int EnhancedChatListBatchSize = 100;

    private readonly IDevicePathResolver _pathResolver;
    private readonly IExtractionProgressReporter _progressReporter;
    private readonly IMessageRepository _messageRepository;
    private readonly IChatDenormalizer _chatDenormalizer;
    private readonly IFtsIndexer _ftsIndexer;

    public ExtractingDenormalizationStateHandler(
        ILogger<ExtractingDenormalizationStateHandler> logger,
        IDevicePathResolver pathResolver,
        IExtractionProgressReporter progressReporter,
        IMessageRepository messageRepository,
        IChatDenormalizer chatDenormalizer,
        IFtsIndexer ftsIndexer)
        : base(logger, "Denormalization")
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
        _messageRepository = messageRepository ?? throw new ArgumentNullException(nameof(messageRepository));
        _chatDenormalizer = chatDenormalizer ?? throw new ArgumentNullException(nameof(chatDenormalizer));
        _ftsIndexer = ftsIndexer ?? throw new ArgumentNullException(nameof(ftsIndexer));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Precomputes what the chat list and message views read without joins: chat names, the
    /// has-contact flag, attachment counts and previews, reactions, service types, reply previews,
    /// polls, each chat's last-message columns, then compacts the search index. The sub-phases run
    /// in the order of their progress ranges.
    /// </remarks>
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var device = context.Device;
        var udid = device.Udid;
        LogInfo(device, "Entering Denormalization state");
        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);

        try
        {
            await RunPhaseAsync(context, PhaseIndividualNames, async () =>
                await _chatDenormalizer.DenormalizeIndividualChatNamesAsync(udid, cancellationToken)
                + await _chatDenormalizer.DenormalizeOrphanedChatNamesAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseGroupNames, () => _chatDenormalizer.DenormalizeGroupChatNamesAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseHasContact, () => _chatDenormalizer.BackfillHasContactAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseAttachmentCounts, () => _messageRepository.PopulateAttachmentCountAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseAttachmentPreviews, () => _messageRepository.PopulateAttachmentPreviewAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseReactions, async () =>
            {
                var (reactionRows, stickerRows) = await _messageRepository.AggregateReactionsAsync(udid, cancellationToken);
                return reactionRows + stickerRows;
            }, cancellationToken);
            await RunPhaseAsync(context, PhaseServiceTypes, () => _messageRepository.PopulateServiceTypeAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseReplyPreviews, () => _messageRepository.PopulateReplyPreviewAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhasePolls, () => _messageRepository.AggregatePollsAsync(udid, cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseChatList, () => _chatDenormalizer.PopulateEnhancedChatListAsync(udid, EnhancedChatListBatchSize,
                (done, total) => _progressReporter.ReportProgressAsync(device, DeviceState.Denormalizing, PhaseChatList, done, total, null, cancellationToken),
                cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseLegacyDenorm, () => _chatDenormalizer.ExecuteBackfillDenormalizationAsync(cancellationToken), cancellationToken);
            await RunPhaseAsync(context, PhaseFtsRebuild, () => OptimizeSearchIndexAsync(udid, cancellationToken), cancellationToken);
            await _chatDenormalizer.CloseConnectionAsync();

            LogInfo(device, "Denormalization complete");
            await stateManager.FireTriggerAsync(device, DeviceTrigger.NormalizationComplete, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Denormalization cancelled");
            await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                ex => LogException(ex, device, "Could not fire OperationCancelled after cancelled denormalization"));
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Denormalization failed");
            context.LastError = ex.Message;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.ExtractionFailed, CancellationToken.None);
        }
        finally
        {
            context.StateTimings.CloseSubPhases(DateTime.UtcNow);
        }
    }

    private async Task RunPhaseAsync(DeviceContext context, ExtractionSubPhase phase, Func<Task<int>> work, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await ReportPhaseStartAsync(context, phase, cancellationToken);
        var rows = await work();
        context.StateTimings.RecordSubPhaseRows(phase.Name, rows);
        LogDebug(context.Device, "{Phase}: {Rows} rows", phase.Name, rows);
        await ReportPhaseCompleteAsync(context.Device, phase, cancellationToken);
    }

    /// <summary>Merges the full-text index's segments after the bulk writes of extraction.</summary>
    private async Task<int> OptimizeSearchIndexAsync(string udid, CancellationToken cancellationToken)
    {
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={_pathResolver.GetDatabasePath(udid)};Mode=ReadWrite;Pooling=False");
        await connection.OpenAsync(cancellationToken);
        await _ftsIndexer.OptimizeIndexAsync(connection, cancellationToken);
        return 0;
    }

    /// <summary>
    /// Records the start of a sub-phase and reports it at zero progress.
    /// </summary>
    private async Task ReportPhaseStartAsync(DeviceContext context, ExtractionSubPhase phase, CancellationToken cancellationToken)
    {
        // The timing entry is recorded before the progress call, so a failed report never loses
        // the sub-phase start time.
        Device device = context.Device;
        context.StateTimings.OnSubPhaseEntered(phase.Name, DateTime.UtcNow);
        try
        {
            // Progress is reported as 0 of 1; the phase's own range decides how this maps onto the
            // overall percentage.
            await _progressReporter.ReportProgressAsync(device, DeviceState.Denormalizing, phase, 0, 1, null, cancellationToken);
        }
        catch (Exception exc)
        {
            // A failed progress report is logged and swallowed so that reporting can never abort
            // denormalization.
            LogWarning(device, "Failed to report progress: {Error}", exc.Message);
        }
    }

    /// <summary>
    /// Reports a sub-phase as complete.
    /// </summary>
    private async Task ReportPhaseCompleteAsync(Device device, ExtractionSubPhase phase, CancellationToken cancellationToken)
    {
        // Reported as 1 of 1, which places progress at the top of the phase's range, for example
        // 20 for attachment counts.
        try
        {
            await _progressReporter.ReportProgressAsync(device, DeviceState.Denormalizing, phase, 1, 1, null, cancellationToken);
        }
        catch (Exception exc)
        {
            LogWarning(device, "Failed to report progress: {Error}", exc.Message);
        }
    }

    // SubPhase progress ranges for this extractor (see ExtractionSubPhase).
    private static readonly ExtractionSubPhase PhaseIndividualNames = new("Naming your conversations", 0, 1);
    /// <summary>
    /// The ranges run back to back from 0 to 100 in execution order, so each phase's start must
    /// equal the previous phase's end.
    /// </summary>
    private static readonly ExtractionSubPhase PhaseGroupNames = new("Naming your group chats", 1, 2);
    private static readonly ExtractionSubPhase PhaseHasContact = new("Matching your contacts", 2, 3);
    /// <summary>
    /// The wider ranges, such as 17 points here against 1 for naming, give more of the bar to the
    /// phases that do more work.
    /// </summary>
    private static readonly ExtractionSubPhase PhaseAttachmentCounts = new("Counting photos and files", 3, 20);
    private static readonly ExtractionSubPhase PhaseAttachmentPreviews = new("Preparing photo previews", 20, 40);
    private static readonly ExtractionSubPhase PhaseReactions = new("Collecting reactions", 40, 60);
    private static readonly ExtractionSubPhase PhaseServiceTypes = new("Sorting iMessage and SMS", 60, 70);
    private static readonly ExtractionSubPhase PhaseReplyPreviews = new("Linking replies to messages", 70, 88);
    private static readonly ExtractionSubPhase PhasePolls = new("Collecting poll results", 88, 90);
    private static readonly ExtractionSubPhase PhaseChatList = new("Building your conversation list", 90, 96);
    private static readonly ExtractionSubPhase PhaseLegacyDenorm = new("Summarizing conversations", 96, 98);
    private static readonly ExtractionSubPhase PhaseFtsRebuild = new("Building the search index", 98, 100);
}
