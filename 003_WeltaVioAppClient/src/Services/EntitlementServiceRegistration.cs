using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Explicit <see cref="IServiceCollection"/> wiring for the client-side
/// entitlement service, mirroring the <see cref="StateContainer"/> and
/// <see cref="CurrentUserState"/> registration patterns in the same namespace.
/// </summary>
public static class EntitlementServiceRegistration
{
    public static IServiceCollection AddEntitlementServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The factory resolves each dependency by hand, so every one must be registered before the
        // first IEntitlementService is resolved, or GetRequiredService throws.
        services.AddScoped<IEntitlementService>(sp => new HttpEntitlementService(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<WebServiceClient>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));

        // Returns the collection so registrations can be chained.
        return services;
    }
}
