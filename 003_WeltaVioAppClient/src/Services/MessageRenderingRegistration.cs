/*
 * Registers the message content renderer as scoped, then uses reflection to find every public
 * static method of a static class in this assembly whose name starts with "Add" and which takes
 * and returns only an IServiceCollection. It calls each of those on the same collection, in
 * ordinal name order.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;

namespace WeltaVio.App.Client.Services;

internal static class MessageRenderingRegistration
{
    private const string SelfMethodName = "AddWebAppMessageRendering";

    internal static IServiceCollection AddWebAppMessageRendering(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddScoped<IMessageContentRenderer, MessageContentRenderer>();

        InvokeSiblingRegistrations(services);
        return services;
    }

    private static void InvokeSiblingRegistrations(IServiceCollection services)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The C# compiler emits a static class as a type that is both abstract and sealed, so this
        // filter keeps only static classes.
        var carriers = assembly.GetTypes()
            .Where(t => t is not null && t.IsAbstract && t.IsSealed);

        var candidates = carriers
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Where(m =>
            {
                // A method named like this one is skipped, so a public overload could never
                // recurse back into this registration.
                if (m.Name == SelfMethodName)
                {
                    return false;
                }

                if (!m.Name.StartsWith("Add", StringComparison.Ordinal))
                {
                    return false;
                }

                if (m.ReturnType != typeof(IServiceCollection))
                {
                    return false;
                }

                var parameters = m.GetParameters();
                return parameters is { Length: 1 }
                    && parameters[0].ParameterType == typeof(IServiceCollection);
            })
            .OrderBy(m => m.Name, StringComparer.Ordinal);

        // Because the candidates are ordered by ordinal name, AddMessageGroupingServices always
        // runs before AddNavigationServices, and that always runs before AddNotificationServices.
        foreach (var method in candidates)
        {
            _ = method.Invoke(null, new object[] { services });
        }
    }
}
