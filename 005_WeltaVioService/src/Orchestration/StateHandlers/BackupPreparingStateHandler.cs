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
    public BackupPreparingStateHandler(ILogger<BackupPreparingStateHandler> logger)
        : base(logger, "Preparing")
    {
    }

    /// <inheritdoc />
    public override Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.PreparingPhaseStartTime = DateTime.UtcNow;
        // The last successful backup's preparing time is logged as the attempt starts (BackupAttemptCoordinator).
        LogInfo(context.Device, "Device is preparing the backup");
        return Task.CompletedTask;
    }
}
