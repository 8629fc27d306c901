using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// State handler for data normalization phase.
/// Entered when ExtractionCompleted=true AND LastIntegrityCheck is NULL or failed.
/// </summary>
public sealed class NormalizingDataStateHandler : StateHandlerBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NormalizingDataStateHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public NormalizingDataStateHandler(ILogger<NormalizingDataStateHandler> logger)
        : base(logger, "Normalizing Data")
    {
    }

    /// <inheritdoc/>
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var device = context.Device;
        LogInfo(device, "Entering NormalizingData state");

        try
        {
            LogInfo(device, "Data normalization complete");
            // No normalization work runs yet; the handler only advances the state machine.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.NormalizationComplete, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Normalization cancelled");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Error in NormalizingData state handler");
            // Other errors fire Failed instead of propagating, so the device leaves this state
            // either way.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.Failed, cancellationToken);
        }
    }
}
