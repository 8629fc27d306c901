using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Process-wide access to the device state manager for static code (set once at start).</summary>
public static class StateManagerProvider
{
    private static IDeviceStateManager? _instance;

    public static IDeviceStateManager? Instance => Volatile.Read(ref _instance);

    public static void SetInstance(IDeviceStateManager stateManager)
        => Volatile.Write(ref _instance, stateManager ?? throw new ArgumentNullException(nameof(stateManager)));
}
