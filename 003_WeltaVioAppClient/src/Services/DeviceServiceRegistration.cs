using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Presentation;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// DI registration for the client services that the device-management card
/// rides on.
/// </summary>
internal static class DeviceServiceRegistration
{
    /// <summary>
    /// Registers the device card's view-client and transport services.
    /// <see cref="IDeviceClient"/>, <see cref="IDeviceEventSource"/> and
    /// <see cref="IAppleAvailabilityClient"/> are all scoped because each
    /// holds circuit-lifetime state. A second circuit must get its own
    /// event-hub connection and availability cache.
    /// <see cref="DeviceRpcTransport"/> carries the per-device bearer.
    /// </summary>
    public static IServiceCollection AddDeviceServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Per-device endpoints stamp the Bearer token and X-Device-Udid
        // themselves and own the 401 envelope-retry ladder, shared via
        // UnauthorizedRetryLadder.
        services.AddScoped(sp => new DeviceRpcTransport(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));
        services.AddScoped<IDeviceClient>(sp => new HttpDeviceClient(
            sp.GetRequiredService<WebRpcTransport>(),
            sp.GetRequiredService<DeviceRpcTransport>()));

        // JS clipboard badge bridge. It is scoped, one per connected circuit,
        // resolving that circuit's IJSRuntime.
        services.AddScoped<IClipboardInterop>(sp => new ClipboardInterop(
            sp.GetRequiredService<IJSRuntime>()));

        // Client-tier diagnostics. They are scoped, one per connected circuit,
        // resolving that circuit's HttpClient and in-memory token.
        services.AddScoped<IClientDiagnosticsLog>(sp =>
        {
            var tokenStore = sp.GetRequiredService<InMemoryTokenStore>();
            return new ClientDiagnosticsLog(
                sp.GetRequiredService<HttpClient>(),
                () => tokenStore.CurrentToken);
        });

        // Resolves the same scope's diagnostics log, so receive-boundary logs ship with this
        // circuit's token.
        services.AddScoped<IDeviceEventSource>(sp => new DeviceEventSubscriber(
            sp.GetRequiredService<WebEventHubClient>(),
            sp.GetRequiredService<IClientDiagnosticsLog>()));

        // Factory-constructed against the shared event-hub connection.
        services.AddScoped<IAppleAvailabilityClient>(sp => new HttpAppleAvailabilityClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            // The same connection the device events ride.
            sp.GetRequiredService<WebEventHubClient>()));

        return services;
    }
}
