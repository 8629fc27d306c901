using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Logging;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Registers the cooked <see cref="IDeviceStateView"/> read side as
/// singletons together with its long-lived dependencies.
/// </summary>
public static class DeviceStateServiceCollectionExtensions
{
    /// <summary>
    /// Registers the cooked device-state read side, its journal, the backup-
    /// evidence evaluator, and the host contract.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The same collection, for chaining.</returns>
    /// <remarks>
    /// <para>
    /// <b>Singleton, multi-consumer.</b> <see cref="IDeviceStateView"/>,
    /// <see cref="IDeviceStateHost"/> and <see cref="IDeviceStateBackupSignal"/> resolve to
    /// the SAME singleton; registering them transient/scoped would silently fork the
    /// journal file's in-process lock and the cooked snapshot.
    /// </para>
    /// <para>
    /// <b>Defaults</b>: the clock, the record-store path provider, the pair-record
    /// authority, the process job object, the dns-sd orphan sweeper and the diagnostic
    /// logging gate are only registered when the caller has not already bound them.
    /// </para>
    /// </remarks>
    public static IServiceCollection AddDeviceState(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // A measuring clock is a required input of the stateful singletons below. Register
        // the UTC default here unless the caller already bound one (tests inject a fixed
        // clock — registration never overrides a deliberate value).
        TryAddSingletonClock(services);
        // The path provider must be in place before the record store factory below runs, though
        // order matters only in that a caller's earlier binding is kept; the factory resolves it
        // lazily.
        TryAddPathProvider(services);
        // WindowsPairRecordAuthority is the default on every platform unless the caller bound
        // IPairRecordAuthority first.
        TryAddPairRecordAuthority(services);

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<JsonDeviceRecordStore>(services, (sp) =>
        {
            return new JsonDeviceRecordStore(sp.GetRequiredService<IDeviceRecordStorePathProvider>(), sp.GetRequiredService<ILogger<JsonDeviceRecordStore>>());
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceRecordStore>(services, (sp) =>
        {
            // Forwarding to the concrete singleton keeps one store instance behind both the
            // concrete type and the interface; a separate AddSingleton<IDeviceRecordStore,
            // JsonDeviceRecordStore> would build a second instance with its own in-process lock.
            return sp.GetRequiredService<JsonDeviceRecordStore>();
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<BackupReadinessEvaluator>(services, (sp) =>
        {
            return new BackupReadinessEvaluator(sp.GetRequiredService<Func<DateTime>>());
        });

        // Library-default job object, unless the caller registered one first.
        TryAddProcessJobObject(services);

        // Pre-flight sweep of a dns-sd left behind by a prior daemon, unless the caller
        // registered one first.
        TryAddDnsSdOrphanSweeper(services);

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<MdnsResolver>(services, (sp) =>
        {
            return new MdnsResolver(sp.GetRequiredService<ILogger<MdnsResolver>>(), sp.GetRequiredService<IProcessJobObject>());
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IMdnsDiscovery>(services, (sp) =>
        {
            return sp.GetRequiredService<MdnsResolver>();
        });

        // Registered by type, so the container builds it from its own constructor dependencies.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<WifiReachabilityProber>(services);

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<BackupActivitySignal>(services);

        // Forwarding keeps the reconciler and snapshot builder on the same BackupActivitySignal
        // instance that the concrete registration exposes.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IBackupActivitySignal>(services, (sp) =>
        {
            return sp.GetRequiredService<BackupActivitySignal>();
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ISleepBlocker>(services, (sp) =>
        {
            ISleepBlocker result;
            // Off Windows the blocker is a NullSleepBlocker, so callers can always resolve
            // ISleepBlocker without checking the platform themselves.
            if (!OperatingSystem.IsWindows())
            {
                result = new NullSleepBlocker();
            }
            else
            {
                result = new Power.SleepBlocker(sp.GetRequiredService<ILogger<Power.SleepBlocker>>());
            }

            return result;
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<Diagnostics.DeviceChurnDiagnostics>(services);

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceChurnDiagnostics>(services, (sp) =>
        {
            // Forwarding lets the watcher and any other reader of IDeviceChurnDiagnostics share
            // the one DeviceChurnDiagnostics instance.
            return sp.GetRequiredService<Diagnostics.DeviceChurnDiagnostics>();
        });

        // Evidence pass-through gate, unless the caller registered one first.
        TryAddDiagnosticLoggingGate(services);

        // Library-default watcher: diagnostic evidence follows the registered gate.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<DeviceWatcher>(services, (sp) =>
        {
            // The gate is resolved on each call of the lambda rather than once here, so the
            // watcher sees whatever predicate the registered DiagnosticLoggingGate returns at that
            // moment; with the default registration it always yields false.
            return new DeviceWatcher(sp.GetRequiredService<ILoggerFactory>().CreateLogger(@"DeviceWatcher"), sp.GetRequiredService<Func<DateTime>>(), sp.GetRequiredService<IDeviceChurnDiagnostics>(), () => sp.GetRequiredService<DiagnosticLoggingGate>().Invoke());
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<WifiReachabilityReconciler>(services, (sp) =>
        {
            // The reconciler takes the concrete MdnsResolver while the view below takes
            // IMdnsDiscovery; both resolve to the same instance because IMdnsDiscovery forwards to
            // the MdnsResolver singleton.
            return new WifiReachabilityReconciler(sp.GetRequiredService<DeviceWatcher>(), sp.GetRequiredService<IDeviceRecordStore>(), sp.GetRequiredService<MdnsResolver>(), sp.GetRequiredService<WifiReachabilityProber>(), sp.GetRequiredService<IPairRecordAuthority>(), sp.GetRequiredService<IBackupActivitySignal>(), sp.GetRequiredService<Func<DateTime>>(), sp.GetRequiredService<ILogger<WifiReachabilityReconciler>>());
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<DeviceSnapshotBuilder>(services, (sp) =>
        {
            return new DeviceSnapshotBuilder(sp.GetRequiredService<IDeviceRecordStore>(), sp.GetRequiredService<IPairRecordAuthority>(), sp.GetRequiredService<BackupReadinessEvaluator>(), sp.GetRequiredService<IBackupActivitySignal>(), sp.GetRequiredService<Func<DateTime>>());
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<LiveDeviceStateView>(services, (sp) =>
        {
            return new LiveDeviceStateView(sp.GetRequiredService<DeviceWatcher>(), sp.GetRequiredService<WifiReachabilityReconciler>(), sp.GetRequiredService<IMdnsDiscovery>(), sp.GetRequiredService<DeviceSnapshotBuilder>(), sp.GetRequiredService<IDeviceRecordStore>(), sp.GetRequiredService<ILogger<LiveDeviceStateView>>());
        });

        // One implementation, three contracts — all SINGLETONS (a transient/scoped
        // lifetime would fork the file store's in-process lock domain and silently
        // serve an empty cooked snapshot to every resolution).
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceStateView>(services, (sp) =>
        {
            // Each contract forwards to the one LiveDeviceStateView, so a host resolving any of
            // the three sees the same snapshot and journal state.
            return sp.GetRequiredService<LiveDeviceStateView>();
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceStateHost>(services, (sp) =>
        {
            return sp.GetRequiredService<LiveDeviceStateView>();
        });

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceStateBackupSignal>(services, (sp) =>
        {
            return sp.GetRequiredService<LiveDeviceStateView>();
        });

        // These three are added unconditionally; calling AddDeviceState twice appends duplicate
        // registrations, and the container then resolves the last one.
        services.AddSingletonWithLogging<IDeviceTrustOperations, DeviceTrustOperations>();
        services.AddSingletonWithLogging<IDeviceDiagnostics, DeviceDiagnostics>();
        services.AddSingletonWithLogging<IBackupProbe, BackupProbe>();

        return services;
    }

    /// <summary>
    /// Registers <see cref="Func{DateTime}"/> as UTC <c>DateTime.UtcNow</c> unless the
    /// caller already bound ANY registration for it.
    /// </summary>
    private static void TryAddSingletonClock(this IServiceCollection services)
    {
        // Any existing descriptor for Func<DateTime> wins, whatever its lifetime, so a test clock
        // registered before this call is never shadowed by a later default.
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(Func<DateTime>))
            {
                return;
            }
        }

        // The default returns DateTime.UtcNow on every call, so consumers sample current time per
        // invocation rather than a value fixed at registration.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<Func<DateTime>>(services, () => DateTime.UtcNow);
    }

    /// <summary>
    /// Registers the <see cref="DiagnosticLoggingGate"/> as always-off unless the caller bound a
    /// registration for it first. The <see cref="DeviceWatcher"/> consults the gate; a host that
    /// wants a changeable predicate registers its own before this runs.
    /// </summary>
    private static void TryAddDiagnosticLoggingGate(this IServiceCollection services)
    {
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(DiagnosticLoggingGate))
            {
                return;
            }
        }

        // The default gate wraps a predicate that always returns false, so diagnostic evidence
        // stays off unless the host registers its own gate before AddDeviceState runs.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<DiagnosticLoggingGate>(services, new DiagnosticLoggingGate(() => false));
    }

    /// <summary>
    /// Registers the library-default <see cref="ProcessJobObject"/> adapter unless the
    /// caller bound a registration for it first.
    /// </summary>
    private static void TryAddProcessJobObject(this IServiceCollection services)
    {
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(IProcessJobObject))
            {
                return;
            }
        }

        // The job object is constructed lazily on first resolution, so a host that never resolves
        // MdnsResolver never creates it.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IProcessJobObject>(services, (sp) => new ProcessJobObject(sp.GetRequiredService<ILogger<ProcessJobObject>>()));
    }

    /// <summary>
    /// Registers the library-default pre-flight <see cref="IDnsSdOrphanSweeper"/> unless the caller
    /// bound a registration for it first. An embedding host registers its OWN instance BEFORE calling
    /// <c>AddDeviceState()</c> so this leaves it in place.
    /// </summary>
    private static void TryAddDnsSdOrphanSweeper(this IServiceCollection services)
    {
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(IDnsSdOrphanSweeper))
            {
                return;
            }
        }

        // A sweeper registered by the caller, under any lifetime, is left as is; only the service
        // type is compared.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDnsSdOrphanSweeper>(services, (sp) => new DnsSdOrphanSweeper(sp.GetRequiredService<ILogger<DnsSdOrphanSweeper>>()));
    }

    /// <summary>
    /// Registers the default <see cref="DefaultDeviceRecordStorePathProvider"/> unless the composition
    /// root already bound a path provider, in which case that binding stands.
    /// </summary>
    private static void TryAddPathProvider(this IServiceCollection services)
    {
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(IDeviceRecordStorePathProvider))
            {
                return;
            }
        }

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IDeviceRecordStorePathProvider, DefaultDeviceRecordStorePathProvider>(services);
    }

    /// <summary>
    /// Registers the <see cref="WindowsPairRecordAuthority"/> unless the composition root
    /// already bound an authority.
    /// </summary>
    private static void TryAddPairRecordAuthority(this IServiceCollection services)
    {
        foreach (ServiceDescriptor registration in services)
        {
            if (registration.ServiceType == typeof(IPairRecordAuthority))
            {
                return;
            }
        }

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<IPairRecordAuthority, WindowsPairRecordAuthority>(services);
    }
}
