using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// DI wiring for the export services: the HTTP export client over the existing
/// <see cref="InMemoryTokenStore"/> and <see cref="IActiveDeviceProvider"/>, and the
/// template-field JS interop. Both are scoped.
/// </summary>
public static class ExportServiceRegistration
{
    /// <summary>
    /// Registers the export services. Call after the services they depend on
    /// (<see cref="HttpClient"/>, <see cref="InMemoryTokenStore"/>, <see cref="IActiveDeviceProvider"/>)
    /// are registered.
    /// </summary>
    public static IServiceCollection AddExportServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // HttpClient, InMemoryTokenStore and IActiveDeviceProvider are resolved when the client is
        // first requested, so a missing registration throws at that point, not here.
        services.AddScoped<IExportClient>(sp => new HttpExportClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<InMemoryTokenStore>(),
            sp.GetRequiredService<IActiveDeviceProvider>()));

        // The template-field interop carries no network stack of its own — only the JS runtime.
        services.AddScoped<ITemplateFieldInterop>(sp =>
            new TemplateFieldInterop(sp.GetRequiredService<Microsoft.JSInterop.IJSRuntime>()));

        return services;
    }
}
