using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Entry of BackupPreparing: the passcode was accepted and the device builds its snapshot before
/// the first file arrives. Stamps when preparing began; the in-progress state turns it into the
/// run's preparing duration.
/// </summary>
public sealed class BackupPreparingStateHandler : StateHandlerBase
{
    private readonly IBackupHistoryManager _historyManager;

    public BackupPreparingStateHandler(ILogger<BackupPreparingStateHandler> logger, IBackupHistoryManager historyManager)
        : base(logger, "Preparing")
    {
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
    }

    /// <inheritdoc />
    public override Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.PreparingPhaseStartTime = DateTime.UtcNow;
        var lastPreparing = _historyManager.GetLastSuccessfulPreparingDuration(context.Device);
        LogInfo(context.Device, "Device is preparing the backup (last successful backup prepared in {Seconds}s)",
            lastPreparing is { } seconds ? $"{seconds:F0}" : "?");
        return Task.CompletedTask;
    }
}
