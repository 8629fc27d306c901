using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Registers the client-side seams for the licence live-refresh path.
/// </summary>
/// <remarks>
/// The subscriber rides the same WebEventHubClient as the device-event
/// subscriber; it is registered scoped because that hub client is itself
/// scoped and a singleton cannot resolve it.
/// </remarks>
public static class LicenseServiceRegistration
{
    /// <summary>
    /// Adds the licence live-refresh event subscriber to the service collection.
    /// </summary>
    public static IServiceCollection AddLicenseServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // This is scoped to match the scoped WebEventHubClient. The diagnostics log is optional,
        // so a missing one yields null rather than a resolution failure.
        services.AddScoped<ILicenseEventSource>(sp => new LicenseEventSubscriber(
            sp.GetRequiredService<WebEventHubClient>(),
            sp.GetService<IClientDiagnosticsLog>()));

        return services;
    }
}
