namespace WeltaVio.App.Client.Services;

/// <summary>
/// Explicit <see cref="IServiceCollection"/> wiring mirroring
/// <see cref="StateContainer"/> / <see cref="CurrentUserState"/>.
/// </summary>
public static class ExportRequestStateRegistration
{
    public static IServiceCollection AddExportRequestState(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Scoped, so within one scope every injection of the interface shares a single instance,
        // which the handoff channel relies on.
        services.AddScoped<IExportRequestState, ExportRequestState>();
        return services;
    }
}
