using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Registers the shell's toast service. Called by each host's <c>Program.cs</c> —
/// wiring only.
/// </summary>
public static class NotificationServiceRegistration
{
    /// <summary>
    /// Registers <see cref="INotificationService"/> as scoped: each Blazor circuit gets
    /// its own toast queue, so one circuit's toasts never bleed into another's shell.
    /// Repeat/re-register calls are safe (last registration wins).
    /// </summary>
    public static IServiceCollection AddNotificationServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Each scope gets its own queue. Calling this again adds another descriptor, and the last
        // one wins single resolution.
        services.AddScoped<INotificationService, NotificationService>();
        return services;
    }
}
