using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Entry of BackupInProgress: the first file has arrived. Records how long the device spent
/// preparing (kept with the run and written to backup history).
/// </summary>
public sealed class BackupInProgressStateHandler : StateHandlerBase
{
    public BackupInProgressStateHandler(ILogger<BackupInProgressStateHandler> logger)
        : base(logger, "In Progress")
    {
    }

    /// <inheritdoc />
    public override Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.PreparingPhaseStartTime is { } preparingStart)
        {
            context.Run.PreparingDurationSeconds = (DateTime.UtcNow - preparingStart).TotalSeconds;
        }
        LogInfo(context.Device, "Backup transfer in progress (preparing took {Seconds}s)",
            context.Run.PreparingDurationSeconds is { } seconds ? $"{seconds:F0}" : "?");
        return Task.CompletedTask;
    }
}
