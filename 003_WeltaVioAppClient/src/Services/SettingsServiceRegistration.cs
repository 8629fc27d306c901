using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Compose-root wiring for the shell settings bridge. Replaces the network-backed services the Blazor Web App host registers
/// (<c>WebEventHubClientRegistration</c>, <c>TelemetryRegistration.AddServiceTelemetry</c>) with settings clients that read and write
/// the bridge cache and the service's local settings endpoint, so no account request reaches the ingest or admin endpoints. The
/// Blazor sign-in gate (<c>WebShellRegistration</c>) is not registered by this hosting model and is left unregistered.
/// </summary>
public static class SettingsServiceRegistration
{
    /// <summary>
    /// Registers the settings client and event source the shared settings page resolves. Call from
    /// <c>ApplyServiceOverrides</c> after the network-backed services it supersedes are in place; the registrations replace any
    /// Blazor-host service of the same type.
    /// </summary>
    /// <param name="services">The dependency-injection service collection.</param>
    /// <returns>The same collection, for chaining.</returns>
    public static IServiceCollection AddSettingsServices(this IServiceCollection services)
    {
        // A null collection fails here at registration time rather than later, when the first
        // scoped service is resolved.
        ArgumentNullException.ThrowIfNull(services);

        // The settings client still issues the service's bridge HTTP requests and resolves the device-bearer for them, so it keeps a
        // connection-id-bearing transport. WebEventHubClient.ConnectionId is null until the SignalR Started callback resolves it;
        // the transport reads it per request, so connections open over its lifetime see the first value that arrives.
        services.AddScoped(sp =>
        {
            // The hub is captured once per scope, so the lambda below reads that scope's
            // connection id on each call rather than a value fixed at construction.
            var hub = sp.GetRequiredService<WebEventHubClient>();
            return new SettingsRpcTransport(
                sp.GetRequiredService<System.Net.Http.HttpClient>(),
                sp.GetRequiredService<InMemoryTokenStore>(),
                connectionId: () => hub.ConnectionId);
        });
        // Both transports are resolved from the same scope, so the settings client shares the
        // scoped hub and token store with the rest of the page.
        services.AddScoped<ISettingsClient>(sp => new HttpSettingsClient(
            sp.GetRequiredService<WebRpcTransport>(),
            sp.GetRequiredService<SettingsRpcTransport>()));
        // Both event sources take the diagnostics log through GetService, so a missing log
        // resolves to null instead of failing the registration.
        services.AddScoped<ISettingsEventSource>(sp => new SettingsEventSubscriber(
            sp.GetRequiredService<WebEventHubClient>(),
            sp.GetService<IClientDiagnosticsLog>()));
        services.AddScoped<IUpdateEventSource>(sp => new UpdateEventSubscriber(
            sp.GetRequiredService<WebEventHubClient>(),
            sp.GetService<IClientDiagnosticsLog>()));

        // The same collection is returned so further registrations can be chained after this one.
        return services;
    }
}
