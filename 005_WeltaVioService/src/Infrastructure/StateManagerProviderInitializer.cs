using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Initializes the StateManagerProvider so logging operations can access state via StateManagerProvider.Instance.
/// This must be registered early in the service lifecycle.
/// </summary>
public class StateManagerProviderInitializer : ComponentBase, IHostedService
{
    private readonly IServiceProvider _serviceProvider;

    public StateManagerProviderInitializer(
        IServiceProvider serviceProvider,
        ILogger<StateManagerProviderInitializer> logger)
        : base(logger, "StateManager Init")
    {
        _serviceProvider = serviceProvider
            ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        //
        // Initialize the StateManagerProvider so logging operations can access state.
        //
        LogInfo("Initializing StateManagerProvider for global state access in logging");
        // Throws if IDeviceStateManager is not registered, which stops host startup.
        var stateManager = _serviceProvider.GetRequiredService<IDeviceStateManager>();

        //
        // Set the singleton in StateManagerProvider.
        // This is a one-time setup during service startup.
        //
        StateManagerProvider.SetInstance(stateManager);

        LogInfo("StateManagerProvider initialized successfully");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The instance is not cleared on stop; it stays set for the process.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing to clean up - singleton instance persists for application lifetime
        return Task.CompletedTask;
    }
}
