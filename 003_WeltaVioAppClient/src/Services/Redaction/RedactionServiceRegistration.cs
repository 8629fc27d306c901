using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// DI wiring for the web client's redaction seams, all registered as scoped services.
/// </summary>
internal static class RedactionServiceRegistration
{
    /// <summary>Registers the redaction transport, HTTP client, state machine, and event subscriber.</summary>
    public static IServiceCollection AddRedactionClient(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A factory is used because the constructor is internal and takes an optional delay. The
        // delay is left at its default here.
        services.AddScoped<RedactionRpcTransport>(sp => new RedactionRpcTransport(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));

        services.AddScoped<IRedactionClient>(
            sp => new HttpRedactionClient(sp.GetRequiredService<RedactionRpcTransport>()));

        services.AddScoped<IChatRedactionState, ChatRedactionState>();

        // GetService, not GetRequiredService: the diagnostics log is optional.
        services.AddScoped<IRedactionEventSource>(sp => new RedactionEventSubscriber(
            sp.GetRequiredService<WebEventHubClient>(),
            sp.GetService<IClientDiagnosticsLog>()));

        return services;
    }
}
