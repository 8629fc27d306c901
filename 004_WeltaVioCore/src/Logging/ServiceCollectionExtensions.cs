using WeltaVio.Core.Attributes;
using Microsoft.Extensions.DependencyInjection;

namespace WeltaVio.Core.Logging
{
    /// <summary>
    /// Convenience methods for registering services with automatic logging proxy.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers a service implementation and wraps it with exception logging.
        /// </summary>
        /// <typeparam name="TInterface">Service interface type.</typeparam>
        /// <typeparam name="TImplementation">Concrete implementation type (automatically registered).</typeparam>
        /// <param name="services">Service collection.</param>
        /// <param name="lifetime">Service lifetime (default: Scoped).</param>
        /// <param name="configuration">Optional logging configuration.</param>
        /// <returns>Service collection for chaining.</returns>
        /// <remarks>
        /// This method automatically registers both the concrete implementation and the interface.
        /// You don't need to call AddSingleton/AddScoped separately.
        /// 
        /// Example:
        /// <code>
        /// services.AddServiceWithLogging&lt;IDocumentStore, DocumentStore&gt;();
        /// 
        /// // Both of these now resolve:
        /// provider.GetRequiredService&lt;DocumentStore&gt;(); // Concrete for dependencies
        /// provider.GetRequiredService&lt;IDocumentStore&gt;(); // Interface wrapped with logging
        /// </code>
        /// </remarks>
        public static IServiceCollection AddServiceWithLogging<TInterface, TImplementation>(
            this IServiceCollection services,
            ServiceLifetime lifetime = ServiceLifetime.Scoped,
            LoggingConfiguration? configuration = null)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            // Registering the concrete type as its own logged service —
            // TInterface == TImplementation — would make the interface registration resolve
            // itself endlessly the moment anything injects the concrete type. The concrete
            // type's own registration therefore uses a plain AddSingleton/AddScoped call.
            if (typeof(TInterface) == typeof(TImplementation))
            {
                // Thrown at registration time, before any provider is built, so the
                // self-referencing factory is never registered.
                throw new ArgumentException(
                    $"AddServiceWithLogging requires a distinct interface and implementation, but both are " +
                    $"'{typeof(TInterface).FullName}'. Registering a concrete type as its own logged service is a " +
                    $"self-recursion deadlock (#2113) — use services.AddSingleton<{typeof(TImplementation).Name}>() instead.");
            }

            // Register the concrete implementation type first
            services.Add(new ServiceDescriptor(typeof(TImplementation), typeof(TImplementation), lifetime));

            // Then register the interface (FACTORY: resolves TImplementation instance)
            services.Add(new ServiceDescriptor(
                typeof(TInterface),
                provider =>
                {
                    // Resolve implementation from provider (supports DI)
                    var instance = provider.GetRequiredService<TImplementation>();
                    // The logger category is the implementation type, so entries group under the
                    // concrete class name.
                    var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TImplementation>>();
                    // The default configuration is built per resolution; its exclusion list is
                    // cached statically.
                    var targetConfiguration = configuration ?? CreateDefaultConfiguration();
                    return LoggingProxy<TInterface>.Create(instance, logger, targetConfiguration);
                },
                lifetime));

            // Both registrations share one lifetime, so a scoped interface resolves the same
            // scoped implementation instance that dependents of the concrete type see.
            return services;
        }

        /// <summary>
        /// Registers a service and wraps it with exception logging (Singleton convenience method).
        /// </summary>
        /// <typeparam name="TInterface">Service interface type.</typeparam>
        /// <typeparam name="TImplementation">Concrete implementation type.</typeparam>
        /// <param name="services">Service collection.</param>
        /// <param name="configuration">Optional logging configuration.</param>
        /// <returns>Service collection for chaining.</returns>
        public static IServiceCollection AddSingletonWithLogging<TInterface, TImplementation>(
            this IServiceCollection services,
            LoggingConfiguration? configuration = null)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            return services.AddServiceWithLogging<TInterface, TImplementation>(ServiceLifetime.Singleton, configuration);
        }

        /// <summary>
        /// Registers a service and wraps it with exception logging (Scoped convenience method).
        /// </summary>
        /// <typeparam name="TInterface">Service interface type.</typeparam>
        /// <typeparam name="TImplementation">Concrete implementation type.</typeparam>
        /// <param name="services">Service collection.</param>
        /// <param name="configuration">Optional logging configuration.</param>
        /// <returns>Service collection for chaining.</returns>
        public static IServiceCollection AddScopedWithLogging<TInterface, TImplementation>(
            this IServiceCollection services,
            LoggingConfiguration? configuration = null)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            return services.AddServiceWithLogging<TInterface, TImplementation>(ServiceLifetime.Scoped, configuration);
        }

        /// <summary>
        /// Registers a service and wraps it with exception logging (Transient convenience method).
        /// </summary>
        /// <typeparam name="TInterface">Service interface type.</typeparam>
        /// <typeparam name="TImplementation">Concrete implementation type.</typeparam>
        /// <param name="services">Service collection.</param>
        /// <param name="configuration">Optional logging configuration.</param>
        /// <returns>Service collection for chaining.</returns>
        public static IServiceCollection AddTransientWithLogging<TInterface, TImplementation>(
            this IServiceCollection services,
            LoggingConfiguration? configuration = null)
            where TInterface : class
            where TImplementation : class, TInterface
        {
            return services.AddServiceWithLogging<TInterface, TImplementation>(ServiceLifetime.Transient, configuration);
        }

        /// <summary>
        /// Creates default logging configuration with common parameter exclusions.
        /// </summary>
        private static LoggingConfiguration CreateDefaultConfiguration()
        {
            // LogAllExceptions is false, so without method attributes nothing is logged even
            // though parameter settings are filled in.
            return new LoggingConfiguration
            {
                LogAllExceptions = false,
                IncludeAllParameters = true,
                ExcludeParameterTypes = GetAutoDetectedExclusions(),
                DefaultSuccessLogLevel = Microsoft.Extensions.Logging.LogLevel.Debug
            };
        }

        /// <summary>
        /// Auto-detects framework availability and returns appropriate exclusions.
        /// 
        /// Detection order:
        /// 1. If EF Core + ASP.NET Core → Full exclusions
        /// 2. If only ASP.NET Core → AspNetCore exclusions
        /// 3. If only EF Core → DataAccess exclusions
        /// 4. Otherwise → Standard exclusions
        /// </summary>
        private static Type[] _detectedExclusions;

        /// <summary>
        /// Double-checked locking: the unlocked read avoids the lock once detection has run; the
        /// second read stops two threads both probing.
        /// </summary>
        private static readonly object _lock = new object();

        private static Type[] GetAutoDetectedExclusions()
        {
            if (_detectedExclusions != null)
                return _detectedExclusions;

            lock (_lock)
            {
                if (_detectedExclusions != null)
                    return _detectedExclusions;

                // Probing by assembly-qualified name avoids a compile-time reference to either
                // framework.
                var hasAspNetCore = IsTypeAvailable("Microsoft.AspNetCore.Http.HttpContext, Microsoft.AspNetCore.Http.Abstractions");
                var hasEfCore = IsTypeAvailable("Microsoft.EntityFrameworkCore.DbContext, Microsoft.EntityFrameworkCore");

                if (hasAspNetCore && hasEfCore)
                {
                    _detectedExclusions = CommonParameterExclusions.Full;
                }
                else if (hasAspNetCore)
                {
                    _detectedExclusions = CommonParameterExclusions.AspNetCore;
                }
                else if (hasEfCore)
                {
                    _detectedExclusions = CommonParameterExclusions.DataAccess;
                }
                else
                {
                    _detectedExclusions = CommonParameterExclusions.Standard;
                }

                return _detectedExclusions;
            }
        }

        /// <summary>
        /// Type.GetType without throwOnError returns null for a missing type, but may still throw
        /// for a malformed name or a load failure, hence the catch.
        /// </summary>
        private static bool IsTypeAvailable(string assemblyQualifiedTypeName)
        {
            try
            {
                return Type.GetType(assemblyQualifiedTypeName) != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
