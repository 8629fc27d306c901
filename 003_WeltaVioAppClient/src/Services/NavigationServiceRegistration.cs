using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Registers the shell's navigation service. Called by each host's <c>Program.cs</c> —
/// wiring only, no behavior changes there.
/// </summary>
public static class NavigationServiceRegistration
{
    /// <summary>
    /// Registers <see cref="ISectionNavigator"/> as scoped: each Blazor circuit (one per
    /// page load in server prerender / WASM single-circuit) gets its own instance, so
    /// navigation state can never leak between tabs or device pairings. Repeat/re-register
    /// calls are safe (last registration wins) — the shell is tolerant of starting on a
    /// guessed-wrong page and navigating itself once connection state is known.
    /// </summary>
    public static IServiceCollection AddNavigationServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // All four services are scoped together, so each scope gets its own navigator, theme,
        // image-scale and readiness instances.
        services.AddScoped<ISectionNavigator, SectionNavigator>();
        services.AddScoped<IThemeToggleService, ThemeToggleService>();
        services.AddScoped<IImageScaleService, ImageScaleService>();
        // Re-registration adds another descriptor; resolving a single service takes the last one.
        services.AddScoped<ICaptureReadinessSignal, CaptureReadinessSignal>();
        return services;
    }
}
