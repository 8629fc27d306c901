using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Core.Services;
using WeltaVio.Export;
using WeltaVio.Export.Packaging;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Caching;
using WeltaVio.Service.Components;
using WeltaVio.Service.Components.BackupAttempt;
using WeltaVio.Service.Data;
using WeltaVio.Service.DeviceStateHosting;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Export;
using WeltaVio.Service.Extraction;
using WeltaVio.Service.IPC;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Models;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Orchestration.StateHandlers;
using WeltaVio.Service.Repositories;
using WeltaVio.Service.Redaction;
using WeltaVio.Service.Services;
using WeltaVio.Service.Thumbnails;
using WeltaVio.Service.Thumbnails.Decoders;
using Serilog;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Entitlements;
using WeltaVio.Devices.HostInterop;
using WeltaVio.Devices.HostInterop.AppleMux;
using WeltaVio.Devices.HostInterop.DeviceState;
using WeltaVio.Devices.HostInterop.Interfaces;
using WeltaVio.Service.Licensing;
using WeltaVio.Service.Trust;
using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Decoders.Typedstream;
using WeltaVio.Decoders.Heuristic;

namespace WeltaVio.Service.Extensions;

/// <summary>
/// Extension methods for registering WeltaVio services with the dependency injection container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds all WeltaVio services to the specified service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="config">The service configuration.</param>
    /// <returns>The service collection for chaining.</returns>
    [SupportedOSPlatform("windows")]
    public static IServiceCollection AddWeltaVioServices(this IServiceCollection services, ServiceConfiguration config)
    {
        // Register as Windows Service
        services.AddWindowsService(options =>
        {
            options.ServiceName = "WeltaVioService@";
        });

        // Configure Serilog using the pre-configured static Log.Logger from Program.cs.
        services.AddSerilog();

        // Register raw configuration
        services.AddSingleton(config);

        // In tests every path must resolve under the tests/ tree. Partial
        // paths would otherwise mix test-tree paths (e.g., Backups) with production
        // paths (e.g., Databases pointing to ProgramData). Provision a private
        // subdirectory under tests/ and hand it to every storage service.
        var storageConfig = config.Storage;
        // A configuration counts as a test configuration only when all five storage paths are
        // blank. The whole StorageConfiguration is then replaced, not patched, so no path can stay
        // pointing at the production tree.
        if (IsTestEnvironment(storageConfig))
        {
            var testRoot = Path.Combine(
                Shared.Environment.EnvironmentalTruth.TempRootFor("service-tests"),
                Guid.NewGuid().ToString());
            // Only the five path properties are set. Thumbnails stays blank, so the thumbnail
            // cache root falls back to WeltaVioPaths.DataFile in a test run.
            storageConfig = new StorageConfiguration
            {
                Backups = Path.Combine(testRoot, "Backups"),
                Databases = Path.Combine(testRoot, "Databases"),
                Reports = Path.Combine(testRoot, "Reports"),
                Attachments = Path.Combine(testRoot, "Attachments"),
                Logs = Path.Combine(testRoot, "Logs"),
            };
        }

        // This registration comes before the TryAddSingleton fallback further down, so that
        // fallback is a no-op and every consumer sees this instance, whether it is the test or the
        // configured one.
        services.AddSingleton(storageConfig);
        services.AddSingleton(config.Updates);
        services.AddSingleton(config.Diagnostics);
        services.AddSingleton<WeltaVio.Service.Diagnostics.LogDirectoryResolver>();
        services.AddSingleton<WeltaVio.Service.Diagnostics.DeviceLogReader>();
        services.AddSingleton<WeltaVio.Service.Diagnostics.IClientErrorLogWriter, WeltaVio.Service.Diagnostics.ClientErrorLogWriter>();

        // The physical scavenge is exclusively weltavio-detector's,
        // exposed as an injectable status dependency. The in-service
        // host stays registered for its HTTP diagnostics / clean stop.
        services.AddSingleton<AppleMuxDirectHost>();
        // The status interface and the hosted service both forward to the one AppleMuxDirectHost
        // singleton. The instance that reports status is therefore the same one the host starts
        // and stops. Registering either with its own type would create a second host.
        services.AddSingleton<IDirectMuxStatus>(sp => sp.GetRequiredService<AppleMuxDirectHost>());
        // AddHostedService with a factory reuses the singleton. A plain
        // AddHostedService<AppleMuxDirectHost>() would build a separate instance.
        services.AddHostedService(sp => sp.GetRequiredService<AppleMuxDirectHost>());

        // Register the main service host
        services.AddHostedService<WeltaVioService>();

        // Fallback registration; a no-op when a StorageConfiguration is already registered.
        services.TryAddSingleton(new StorageConfiguration());

        // License refresh timer with its bound options and typed HttpClient.
        services.AddOptions<LicenseRefreshTimerOptions>().BindConfiguration("LicenseRefresh");
        services.AddHttpClient<LicenseRefreshTimer>(c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("WeltaVio.Service");
        });
        // This plain singleton registration is added after the typed-client registration, so it is
        // the one resolved for LicenseRefreshTimer. The hosted-service registration below resolves
        // this same instance, so the timer and any consumer share one object.
        services.AddSingleton<LicenseRefreshTimer>();

        // Windows channel detector + update availability evaluator + protocol-handler
        // registrar singletons used by the auto-updater.
        services.AddSingleton<IChannelDetector, ChannelDetector>();
        services.AddSingleton<IUpdateAvailabilityEvaluator, UpdateAvailabilityEvaluator>();
        services.AddSingleton<IProtocolSchemeRegistrar, ProtocolSchemeRegistrar>();
        services.AddSingleton<IInstalledVersionProvider, InstalledVersionProvider>();

        // The client name must match the CreateClient call in the IUpdateFeedClient factory. A
        // mismatch silently yields an unconfigured default client.
        services.AddHttpClient("UpdateFeedClient");

        // Install-ID provisioning for the manifest fetch.
        services.AddSingleton<IInstallIdProvider>(sp =>
            new InstallIdProvider(sp.GetRequiredService<ILogger<InstallIdProvider>>()));

        services.AddSingleton<IUpdateFeedUserAgent, UpdateFeedUserAgent>();
        services.AddSingleton<IUpdateFeedClient>(sp =>
        {
            var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
            // The client is created once, because the factory runs once for the singleton, and is
            // held for the life of the process.
            var httpClient = httpClientFactory.CreateClient("UpdateFeedClient");
            var logger = sp.GetRequiredService<ILogger<UpdateFeedClient>>();
            return new UpdateFeedClient(
                httpClient,
                sp.GetRequiredService<IUpdateFeedUserAgent>(),
                logger);
        });
        // The name must match the CreateClient call in the IUpdaterInstaller factory.
        services.AddHttpClient("UpdaterInstaller", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd("WeltaVio.Service");
            // The timeout is raised to 10 minutes from the HttpClient default of 100 seconds, so a
            // large installer download is not cut off mid-transfer.
            c.Timeout = TimeSpan.FromMinutes(10);
        });
        services.AddSingleton<IUpdaterInstaller>(sp =>
        {
            var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
            var httpClient = httpClientFactory.CreateClient("UpdaterInstaller");
            var logger = sp.GetRequiredService<ILogger<WeltaVio.Service.Infrastructure.UpdaterInstaller>>();
            return new WeltaVio.Service.Infrastructure.UpdaterInstaller(httpClient, logger);
        });

        services.AddSingleton<WeltaVio.Service.Components.UpdateNotifier>();

        // Active-path pieces: single-flight + register handshake +
        // apply coordinator.
        services.AddSingleton<WeltaVio.Service.Components.UpdateQuiescenceGate>();

        // Updater supervision.
        services.AddSingleton<WeltaVio.Service.Components.IUpdaterLauncher, WeltaVio.Service.Components.UpdaterLauncher>();
        services.AddSingleton<WeltaVio.Service.Components.RestartRegistrationHandshake>();
        services.AddSingleton<WeltaVio.Service.Components.UpdateApplyCoordinator>();
        // The scheduler reaches the coordinator through a factory,
        // because the coordinator itself depends on the UpdateNotifier that owns the scheduler.
        services.AddSingleton<Func<WeltaVio.Service.Components.UpdateApplyCoordinator>>(sp =>
            () => sp.GetRequiredService<WeltaVio.Service.Components.UpdateApplyCoordinator>());
        services.AddSingleton<WeltaVio.Service.Components.UpdateAutoApplyScheduler>(sp =>
            ActivatorUtilities.CreateInstance<WeltaVio.Service.Components.UpdateAutoApplyScheduler>(sp));

        // Register background services
        services
            .AddSingletonServices()
            .AddScopedServices()
            .AddTransientServices()
            .AddHostedService<LogLevelManager>()
            .AddHostedService<BackupCompressionStartupService>()
            .AddHostedService<DiskSpaceMonitor>()
            .AddHostedService(sp => sp.GetRequiredService<LicenseRefreshTimer>())
            .AddHostedService(sp => sp.GetRequiredService<WeltaVio.Service.Components.UpdateNotifier>())
            .AddHostedService<DeviceStateManagerHostedService>()
            .AddHostedService<DeviceIdentityBackfillService>()
            .AddHostedService<WifiCapabilityBackfillService>()
            .AddHostedService<ChatLastMessageRepairService>()
            .AddHostedService<WeltaVio.Service.Infrastructure.ProtocolSchemeRegistrationService>();

        return services;
    }

    /// <summary>
    /// Resolves the persistent on-disk directory for the GetThumbnail / GetMessagePage
    /// caches. Falls back to <see cref="WeltaVioPaths.DataFile(string[])"/> when
    /// the config value is empty (defends against in-process test instantiation
    /// where Program.Main did not apply the override).
    /// </summary>
    private static string GetThumbnailCacheRoot(StorageConfiguration config)
    {
        // An empty or whitespace Thumbnails value is treated as unset. A non-blank value is
        // returned as given, with no check that the directory exists.
        if (string.IsNullOrWhiteSpace(config.Thumbnails))
        {
            return WeltaVioPaths.DataFile("thumbnail-cache");
        }

        return config.Thumbnails;
    }

    /// <summary>
    /// Registers singleton services.
    /// </summary>
    private static IServiceCollection AddSingletonServices(this IServiceCollection services)
    {
        // LoggingLevelSwitches is a DI-managed singleton so
        // LogLevelManager (HostedService) and the loopback diagnostics endpoint
        // observe the same instance.
        services.TryAddSingleton<LoggingLevelSwitches>(provider =>
        {
            // All four switches start at Information until LogLevelManager changes them. Because
            // this is TryAdd, an earlier registration of LoggingLevelSwitches takes precedence
            // over this factory.
            return new LoggingLevelSwitches(
                new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information),
                new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information),
                new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information),
                new Serilog.Core.LoggingLevelSwitch(Serilog.Events.LogEventLevel.Information),
                null);
        });

        services.AddSingleton<IDeviceRecordStorePathProvider>(sp =>
            new ConfiguredDeviceRecordStorePathProvider(sp.GetRequiredService<StorageConfiguration>()));

        // A single DiagnosticLoggingGate instance shared by
        // all three USBDevice cohort raw-probe logging sites. Reads the switch
        // by RUNTIME reference through the factory delegate (no recapture), so
        // LogLevelManager flips reflect at the next raw probe.
        services.AddSingleton<DiagnosticLoggingGate>(sp =>
        {
            var switches = sp.GetRequiredService<LoggingLevelSwitches>();
            // The lambda captures the switches object, not the level. Each call reads MinimumLevel
            // afresh, so a later level change applies to the next probe without rebuilding the
            // gate.
            return new DiagnosticLoggingGate(
                () => (int)switches.Netimobiledevice.MinimumLevel
                    <= (int)Serilog.Events.LogEventLevel.Debug);
        });

        // One
        // IDeviceStateStore + one DeviceStateManager, host-owned. Registered
        // ahead of the remaining singletons (which compose the adapter and
        // consumers over these singletons) so the store exists before any
        // consumer resolves it.
        DeviceStateServiceCollectionExtensions.AddDeviceState(services);

        // TimeProvider seam — abstraction stays uncovered integration
        // infrastructure, same as IDevicePathResolver; no wrapper/passthrough tests.
        services.AddSingleton<ITimeProvider, SystemTimeProvider>();
        services.AddSingleton<INotificationDeviceNameResolver, NotificationDeviceNameResolver>();
        services.AddSingleton<CheckpointFileManager>();

        // Explicit resolver-pinned registration. Path is resolved
        // fresh on every `IDeviceRegistry` resolve instead of being captured
        // once at registration time via the parameterless
        // `AddSingleton<IDeviceRegistry>()` convention. This avoids any
        // daemon-global or root-captured path state.
        services.AddSingleton<IDeviceRegistry>(provider =>
        {
            // The factory runs on the first resolve of IDeviceRegistry. Later resolves reuse that
            // instance, so the path is read once per container.
            var pathResolver = provider.GetRequiredService<IDevicePathResolver>();
            var rootDbPath = pathResolver.GetDatabaseRootPath();
            // The root directory must exist before DeviceRegistry opens its SQLite file.
            // CreateDirectory does nothing if the directory is already there.
            Directory.CreateDirectory(rootDbPath);
            var registryDbPath = Path.Combine(rootDbPath, "device-registry.db");
            var registry = new DeviceRegistry(registryDbPath);
            // The schema is initialised before the registry is handed out, so no consumer sees an
            // uninitialised database.
            registry.InitializeDatabase();
            return registry;
        });
        services.AddSingletonWithLogging<IChangeDetector, ChangeDetector>();
        services.AddSingletonWithLogging<IWorkingDirectoryManager, WorkingDirectoryManager>();

        // Transport-classification seam (Windows = usbmux relay).
        services.AddSingletonWithLogging<WeltaVio.Service.Devices.IDeviceTransportClassifier, WeltaVio.Service.Devices.UsbmuxDeviceTransportClassifier>();
        services.AddSingletonWithLogging<WeltaVio.Service.Devices.IWirelessSyncService, WirelessSyncService>();
        services.AddSingletonWithLogging<WeltaVio.Service.Devices.IPairRecordStore, WindowsPairRecordStore>();
        // Detector subscribes to the DeviceStateStore consumer
        // feed instead of Legacy StateManager events — no OnDeviceConnected
        // wiring in DI.
        services.AddSingleton<IDeviceDetector>(provider =>
            new MobileDeviceDetector(
                provider.GetRequiredService<WeltaVio.Core.Interfaces.Devices.IDeviceStateView>(),
                provider.GetRequiredService<IDeviceRegistry>(),
                provider.GetRequiredService<ILogger<MobileDeviceDetector>>()));
        // Shared pause signal: pair-source actions dispatch here when the allow-media gate denies.
        services.AddSingleton<WeltaVio.Service.Trust.ITrustRefreshSignal, WeltaVio.Service.Trust.TrustRefreshSignal>();
        services.AddSingletonWithLogging<IBackupConnectionOpener, BackupConnectionOpener>();
        // Trust refresh — one privileged path for Touch ID consent.
        services.AddSingleton<UsbTrustRefreshCoordinator>();
        // The hosted service forwards to the singleton above, so the coordinator that other
        // services inject is the same instance the host runs.
        services.AddHostedService(sp => sp.GetRequiredService<UsbTrustRefreshCoordinator>());
        services.AddSingleton<RepairCommandExecutor>();
        // Machine-state seam for the cold-start/postupdate preflight.
        services.AddSingleton<WeltaVio.Devices.HostInterop.Interfaces.IUsbmuxSocketProbe, WeltaVio.Devices.HostInterop.UsbmuxSocketProbe>();
        services.AddSingleton<WeltaVio.Devices.HostInterop.Interfaces.IServiceControllerProvider, WeltaVio.Devices.HostInterop.WindowsServiceControllerProvider>();
        services.AddSingleton<WeltaVio.Devices.HostInterop.Interfaces.IAppleUsbDeviceProbe, WeltaVio.Devices.HostInterop.AppleUsbDeviceProbe>();
        services.AddSingleton<WeltaVio.Devices.HostInterop.Interfaces.IAppleDevicesInstallProbe, WeltaVio.Devices.HostInterop.AppleDevicesInstallProbe>();
        services.AddSingletonWithLogging<WeltaVio.Devices.HostInterop.Interfaces.IUsbmuxdHealthMonitor, WeltaVio.Devices.HostInterop.UsbmuxdHealthMonitor>();
        services.AddSingletonWithLogging<INpsSemaphoreGuard, NpsSemaphoreGuard>();
        services.AddTransientWithLogging<IBackupExecutor, MobileDeviceBackupExecutor>();
        services.AddSingletonWithLogging<IDevicePairingService, MobileDevicePairingService>();

        // Windows-only operations
        services.AddSingletonWithLogging<WeltaVio.Core.Interfaces.IConfigurationManager, FileConfigurationManager>();

        // 18h diagnostics harvest summary: backup-attempt summary notifications.
        services.AddSingleton<WindowsNotificationService>();
        // The interface forwards to the concrete singleton, so code that asks for either one gets
        // the same notification service.
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<WindowsNotificationService>());

        // Host-side free-space evaluation seam.
        services.AddSingletonWithLogging<IDiskSpaceLevelEvaluator, DiskSpaceLevelEvaluator>();

        // Proactive recovery interlock
        // (seam: IAppleServiceRepairHelper).
        services.AddSingletonWithLogging<IAppleServiceRepairHelper, AppleServiceRepairHelper>();

        // IPC broadcaster
        services.AddSingletonWithLogging<IStatusBroadcaster, StatusBroadcaster>();

        services.AddSingletonWithLogging<IStateMachineRepository, StateMachineRepository>();
        services.AddSingleton<StateMachineFactory>();
        services.AddSingletonWithLogging<IBackupOrchestrator, BackupOrchestrator>();
        services.AddSingletonWithLogging<IBackupReadinessGate, BackupReadinessGate>();
        services.AddSingletonWithLogging<IWifiAutoDispatchPinGate, WifiAutoDispatchPinGate>();
        services.AddSingletonWithLogging<IDeviceStatusProvider, DeviceStatusProvider>();
        services.AddSingletonWithLogging<IDeviceIdleRecoveryCoordinator, DeviceIdleRecoveryCoordinator>();
        services.AddSingletonWithLogging<IExtractionDatabaseInitializer, ExtractionDatabaseInitializer>();

        // This is scoped because it takes IDeviceContextAccessor, which is scoped. Each scope gets
        // a database bound to its own device context. A singleton here would capture the first
        // scope's accessor.
        services.AddScoped<RedactionDatabase>(provider => new RedactionDatabase(
            provider.GetRequiredService<IDevicePathResolver>(),
            provider.GetRequiredService<IDeviceContextAccessor>()));
        services.AddScopedWithLogging<IRedactionRepository, RedactionRepository>();
        services.AddSingleton<Core.Interfaces.Redaction.IRedactionEventBroadcaster, RedactionEventBroadcaster>();
        services.AddSingleton<ISettingsEventBroadcaster, SettingsEventBroadcaster>();
        // The broadcaster and device-context accessor are fetched with GetService, so a container
        // without them passes null. The repository, logger and scope factory are required and
        // throw if absent.
        services.AddScoped<IRedactionService>(provider => new RedactionService(
            provider.GetRequiredService<IRedactionRepository>(),
            provider.GetRequiredService<ILogger<RedactionService>>(),
            provider.GetService<Core.Interfaces.Redaction.IRedactionEventBroadcaster>(),
            provider.GetService<IDeviceContextAccessor>(),
            provider.GetRequiredService<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>()));
        // The three narrower interfaces all forward to the scoped IRedactionService. Within one
        // scope they share a single RedactionService and its state. Across scopes each gets its
        // own.
        services.AddScoped<IRedactionViewService>(provider =>
            provider.GetRequiredService<IRedactionService>());
        services.AddScoped<IRedactionRuleService>(provider =>
            provider.GetRequiredService<IRedactionService>());
        services.AddScoped<IRedactionResolutionService>(provider =>
            provider.GetRequiredService<IRedactionService>());
        services.AddServiceWithLogging<IAutoRedactService, AutoRedactService>(ServiceLifetime.Scoped);

        services.AddSingleton<DeviceEventHandler>();
        // The Orchestration DeviceStateManager is registered under the
        // Core.Interfaces.Orchestration.IDeviceStateManager interface. It is separate from the
        // DeviceStateManager that AddDeviceState sets up.
        services.AddSingletonWithLogging<WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager, WeltaVio.Service.Orchestration.DeviceStateManager>();
        services.AddSingletonWithLogging<WeltaVio.Service.Interfaces.IBackupHistoryRepository, WeltaVio.Service.Data.BackupHistoryRepository>();
        services.AddSingletonWithLogging<WeltaVio.Service.Interfaces.IBackupStateTimingsRepository, WeltaVio.Service.Data.BackupStateTimingsRepository>();
        services.AddSingletonWithLogging<IStateTimingsFlusher, StateTimingsFlusher>();
        // Composed once per Package, consumed by exit-check writers in .Data.
        services.AddSingleton<DiagnosticsHarvestComposer>();
        services.AddSingleton<BackupHistoryBackfiller>();
        services.AddSingleton<BackupHistoryJsonImporter>();
        services.AddSingletonWithLogging<WeltaVio.Core.Interfaces.Orchestration.IBackupHistoryManager, WeltaVio.Service.Orchestration.BackupHistoryManager>();
        services.AddSingletonWithLogging<IBackupReconnectSignal, WeltaVio.Service.Infrastructure.BackupReconnectSignal>();
        services.AddSingletonWithLogging<IDeviceIdentityWriter, WeltaVio.Service.Devices.DeviceIdentityWriter>();
        services.AddSingletonWithLogging<IBackupInfoPlistReader, WeltaVio.Service.Devices.BackupInfoPlistReader>();
        services.AddSingletonWithLogging<WeltaVio.Core.Interfaces.Orchestration.IDeviceEventCoordinator, WeltaVio.Service.Orchestration.DeviceEventCoordinator>();
        services.AddSingletonWithLogging<WeltaVio.Core.Interfaces.Orchestration.IBackupProgressTracker, WeltaVio.Service.Orchestration.BackupProgressTracker>();
        services.AddSingletonWithLogging<IExtractionProgressReporter, ExtractionProgressReporter>();
        services.AddSingletonWithLogging<IDevicePathResolver, DevicePathResolver>();
        services.AddSingletonWithLogging<IBackupPresenceProbe, BackupPresenceProbe>();
        services.AddScopedWithLogging<IIosTableCopier, IosTableCopier>();
        services.AddSingletonWithLogging<IContactExtractor, ContactExtractor>();
        services.AddSingletonWithLogging<IConversationExtractor, ConversationExtractor>();
        services.AddSingletonWithLogging<IManifestReader, ManifestReader>();
        services.AddSingleton<BackupRulesEngine>();
        services.AddSingleton<WeltaVio.Service.Orchestration.StateHandlers.BackupRetryPolicy>();

        // Cohesive backup-attempt collaborators
        // extracted from MobileDeviceBackupExecutor.
        services.AddSingleton<IBackupStatusPlistResetter>(provider =>
            new BackupStatusPlistResetter(provider.GetRequiredService<ILogger<BackupStatusPlistResetter>>()));
        services.AddSingleton<ISnapshotValidator>(provider =>
            new SnapshotValidator(provider.GetRequiredService<ILogger<SnapshotValidator>>()));
        services.AddSingleton<IDeviceResponsivenessProbe>(provider =>
            new DeviceResponsivenessProbe(provider.GetRequiredService<ILogger<DeviceResponsivenessProbe>>()));
        services.AddSingleton<ITransientTransportResumePolicy>(provider =>
            new TransientTransportResumePolicy(provider.GetRequiredService<ILogger<TransientTransportResumePolicy>>()));
        services.AddSingleton<IReconnectNotifier>(provider =>
            new ReconnectNotifier(
                provider.GetRequiredService<ILogger<ReconnectNotifier>>(),
                provider.GetService<INotificationService>(),
                provider.GetService<INotificationDeviceNameResolver>()));
        services.AddSingleton<IBackupAttemptDiagnostics>(provider =>
            new BackupAttemptDiagnostics(
                provider.GetRequiredService<ILogger<BackupAttemptDiagnostics>>(),
                provider.GetRequiredService<BackupRulesEngine>(),
                provider.GetRequiredService<IDeviceChurnDiagnostics>(),
                provider.GetRequiredService<ServiceConfiguration>()));
        services.AddSingleton<ISnapshotResumeGuard>(provider =>
            new SnapshotResumeGuard(
                provider.GetRequiredService<ILogger<SnapshotResumeGuard>>(),
                provider.GetRequiredService<ISnapshotValidator>(),
                provider.GetRequiredService<IBackupStatusPlistResetter>(),
                provider.GetRequiredService<ServiceConfiguration>(),
                provider.GetService<IDiskSpaceLevelEvaluator>()));
        services.AddSingleton<IBackupWatchdogCoordinator>(provider =>
            new BackupWatchdogCoordinator(
                provider.GetRequiredService<ILogger<BackupWatchdogCoordinator>>(),
                provider.GetRequiredService<IStatusBroadcaster>(),
                provider.GetRequiredService<IBackupReconnectSignal>(),
                provider.GetRequiredService<ServiceConfiguration>(),
                provider.GetRequiredService<IDeviceStateView>(),
                provider.GetService<IDiskSpaceLevelEvaluator>()));
        // These collaborators depend on each other in a chain: the watchdog feeds relay failover
        // and the USB resume handler; both feed the Wi-Fi handler; and the Wi-Fi handler feeds the
        // outcome assembler. Each is a singleton, so every consumer shares one watchdog
        // coordinator.
        services.AddSingleton<IUsbmuxRelayFailover>(provider =>
            new UsbmuxRelayFailover(
                provider.GetRequiredService<ILogger<UsbmuxRelayFailover>>(),
                provider.GetRequiredService<ServiceConfiguration>(),
                provider.GetRequiredService<IDeviceRecordStore>(),
                provider.GetRequiredService<IBackupReconnectSignal>(),
                provider.GetRequiredService<INpsSemaphoreGuard>(),
                provider.GetRequiredService<IDeviceStateView>(),
                provider.GetRequiredService<IBackupWatchdogCoordinator>()));
        services.AddSingleton<IUsbTransportResumeHandler>(provider =>
            new UsbTransportResumeHandler(
                provider.GetRequiredService<ILogger<UsbTransportResumeHandler>>(),
                provider.GetRequiredService<ServiceConfiguration>(),
                provider.GetRequiredService<IBackupReconnectSignal>(),
                provider.GetRequiredService<INpsSemaphoreGuard>(),
                provider.GetRequiredService<IDeviceStateView>(),
                provider.GetRequiredService<IDeviceResponsivenessProbe>(),
                provider.GetRequiredService<ITransientTransportResumePolicy>(),
                provider.GetRequiredService<IBackupWatchdogCoordinator>()));
        services.AddSingleton<IWifiTransportResumeHandler>(provider =>
            new WifiTransportResumeHandler(
                provider.GetRequiredService<ILogger<WifiTransportResumeHandler>>(),
                provider.GetRequiredService<ServiceConfiguration>(),
                provider.GetRequiredService<IBackupReconnectSignal>(),
                provider.GetRequiredService<INpsSemaphoreGuard>(),
                provider.GetRequiredService<IDeviceRecordStore>(),
                provider.GetRequiredService<WeltaVio.Service.Trust.ITrustRefreshSignal>(),
                provider.GetRequiredService<IDeviceStateView>(),
                provider.GetRequiredService<IUsbTransportResumeHandler>(),
                provider.GetRequiredService<IUsbmuxRelayFailover>(),
                provider.GetRequiredService<IReconnectNotifier>(),
                provider.GetRequiredService<IBackupAttemptDiagnostics>(),
                provider.GetRequiredService<IBackupWatchdogCoordinator>()));
        services.AddSingleton<IBackupOutcomeAssembler>(provider =>
            new BackupOutcomeAssembler(
                provider.GetRequiredService<ILogger<BackupOutcomeAssembler>>(),
                provider.GetRequiredService<IBackupReconnectSignal>(),
                provider.GetRequiredService<IBackupWatchdogCoordinator>(),
                provider.GetRequiredService<IWifiTransportResumeHandler>(),
                provider.GetRequiredService<IBackupAttemptDiagnostics>(),
                provider.GetRequiredService<BackupRulesEngine>()));
        services.AddSingleton<BackgroundOperationTracker>();

        services.AddSingletonWithLogging<IStorageOptimizationSweeper, StorageOptimizationSweeper>();
        services.AddSingletonWithLogging<IAttachmentFileLinker, AttachmentFileLinker>();
        services.AddScopedWithLogging<IAttachmentExtractor, AttachmentExtractor>();
        services.AddSingletonWithLogging<IExtractionValidator, ExtractionValidator>();
        services.AddSingletonWithLogging<IFtsIndexer, FtsIndexer>();
        services.AddSingletonWithLogging<IDatabaseSchemaManager, DatabaseSchemaManager>();
        services.AddScopedWithLogging<IPlaceholderContactService, PlaceholderContactService>();
        services.AddSingleton<WeltaVio.Core.BalloonPlugins.Rendering.IBalloonImageRenderer, WeltaVio.Core.BalloonPlugins.Rendering.BalloonImageRenderer>();

        // Attributed-body decoding: typed-stream graph decoder first, heuristic fallback second.
        services.AddSingleton<HeuristicAttributedBodyDecoder>();
        services.AddSingleton<TypedstreamObjectGraphDecoder>();
        // The order of the array is the fallback order. The typed-stream graph decoder is tried
        // first and the heuristic decoder second. Swapping them would change which decoder a body
        // reaches first.
        services.AddSingleton<IAttributedBodyDecoder>(sp =>
            new CompositeAttributedBodyDecoder(new IAttributedBodyDecoder[]
            {
                sp.GetRequiredService<TypedstreamObjectGraphDecoder>(),
                sp.GetRequiredService<HeuristicAttributedBodyDecoder>()
            }));
        services.AddSingleton<ContentResolver>();
        services.AddScopedWithLogging<IIntegrityWriter, IntegrityWriter>();
        services.AddScopedWithLogging<IIntegrityReAuditor, IntegrityReAuditor>();

        // Thumbnail decoders, in registration order.
        services.AddSingleton<IThumbnailDecoder, HeicDecoder>();
        services.AddSingleton<IThumbnailDecoder, GenmojiDecoder>();
        services.AddSingleton<IThumbnailDecoder, EmojiGlyphDecoder>();
        services.AddSingleton<IThumbnailDecoder, StandardImageDecoder>();
        services.AddSingleton<IThumbnailDecoder, VideoFrameDecoder>();
        services.AddSingleton<IThumbnailDecoder, LinkPreviewDecoder>();
        services.AddSingleton<IThumbnailDecoder, BalloonImageDecoder>();
        services.AddSingleton<IThumbnailDecoder, VCardPhotoDecoder>();
        services.AddSingleton<IThumbnailDecoder, AvatarPhotoDecoder>();
        services.AddSingleton<IThumbnailDiagnostics>(provider =>
        {
            var storage = provider.GetRequiredService<StorageConfiguration>();
            // The cache root falls back to the default data path when Thumbnails is blank, which
            // is always the case after the test-environment substitution.
            var cacheRoot = GetThumbnailCacheRoot(storage);
            return new ThumbnailDiagnosticsService(cacheRoot);
        });
        // The cast succeeds only while ThumbnailDiagnosticsService implements ICache. Otherwise
        // the first ICache resolve throws InvalidCastException. ICache has several registrations
        // in this file; enumerating it yields each one, while a single resolve returns the last
        // one registered.
        services.AddSingleton<ICache>(provider =>
            (ICache)provider.GetRequiredService<IThumbnailDiagnostics>());
        services.AddSingleton<IThumbnailService, ThumbnailService>();
        services.AddHostedService<ThumbnailEvictionService>();

        // Licensing and entitlements.
        services.AddSingleton<ILicenseVerifier, LicenseVerifier>();
        services.AddSingleton<ILicenseSource, DirectLicenseSource>();
        // The aggregator receives every registered ILicenseSource. Adding another source
        // registration includes it automatically.
        services.AddSingleton<ILicenseAggregator>(sp =>
            new LicenseAggregator(
                sp.GetServices<ILicenseSource>(),
                sp.GetRequiredService<ILogger<LicenseAggregator>>()));
        services.AddSingleton<IEntitlementService>(sp =>
            new LicenseBackedEntitlementService(
                (DirectLicenseSource)sp.GetRequiredService<ILicenseSource>(),
                sp.GetRequiredService<ILogger<LicenseBackedEntitlementService>>(),
                true,
                null));
        services.AddSingleton<IArtifactGenerationRecorder>(sp =>
            new ArtifactGenerationRecorder(sp.GetRequiredService<ILogger<ArtifactGenerationRecorder>>()));

        return services;
    }

    /// <summary>
    /// Registers scoped services (per-request/operation lifetime).
    /// </summary>
    private static IServiceCollection AddScopedServices(this IServiceCollection services)
    {
        // Orchestra pipeline - Scoped for a fresh instance per device state manager,
        // avoiding stale shared instances causing repeated "Extraction...already processing" errors.
        services
            .AddScoped<IosTableInitializer>()
            .AddScoped<BackupHistoryRecorder>()
            .AddScoped<ChangeAnalyzer>()
            .AddScoped<IFailedAttemptHistoryRecorder, FailedAttemptHistoryRecorder>()
            .AddScoped<IExtractionReportWriter, WeltaVio.Service.Orchestration.StateHandlers.ExtractionReportWriter>()
            .AddScoped<BackupCompleteStateHandler>()
            .AddScoped<StorageOptimizingStateHandler>()
            .AddScoped<ExtractingContactsStateHandler>()
            .AddScoped<ExtractingChatsStateHandler>()
            .AddScoped<ExtractingMessagesStateHandler>()
            .AddScoped<ExtractingAttachmentsStateHandler>()
            .AddScoped<ExtractingDeletionDetectionStateHandler>()
            .AddScoped<ExtractingIndexUpdateStateHandler>()
            .AddScoped<ExtractingValidationStateHandler>()
            .AddScoped<ExtractingDenormalizationStateHandler>();

        // Query logging hook. ILogger<DatabaseQueryLogger> resolves at
        // scoped DI and the constructor takes it directly.
        services.AddScoped(provider =>
        {
            // Scoped, so each scope gets its own logger wrapper.
            var typedLogger = provider.GetRequiredService<ILogger<DatabaseQueryLogger>>();
            return new DatabaseQueryLogger(typedLogger);
        });

        // Device context accessor for cross-cutting injections.
        // Scoped — DeviceContextAccessor.CurrentPathUdid is per-request via the
        // ChannelFilterMiddleware; Scoped isolates the AsyncLocal per request.
        services.AddScoped<IDeviceContextAccessor, DeviceContextAccessor>();
        // Client-type context for {ClientType} token resolution in
        // ExportFilenameBuilder.
        services.AddScoped<IClientTypeContextAccessor, ClientTypeContextAccessor>();
        services.AddScoped<IScopedConnectionFactory, ScopedConnectionFactory>();
        services.AddScoped<IContactRepository, ContactRepository>();
        services.AddScoped<IChatRepository, ChatRepository>();
        services.AddScoped<IChatDenormalizer, ChatDenormalizer>();
        services.AddScoped<IChatLastMessageRepair, ChatLastMessageRepair>();
        services.AddScoped<IChatContactRepository, ChatContactRepository>();
        services.AddScoped<IMessageRepository, MessageRepository>();
        services.AddScoped<IAttachmentRepository, AttachmentRepository>();
        services.AddScoped<IDeletionAuditRepository, DeletionAuditRepository>();
        // Copied-table extraction metadata + re-extract book-keeping.
        services.AddScoped<IExtractionMetadataRepository, ExtractionMetadataRepository>();
        services.AddScoped<IIntegrityRepository, IntegrityRepository>();
        // IntegrityReport shared vocabulary shape +
        // Service-side assembly formatter (quick + forensic).
        services.AddSingleton<WeltaVio.Core.Forensics.IForensicReportFormatter, WeltaVio.Core.Forensics.ForensicReportFormatter>();
        // RenderFailureReport shared vocabulary shape +
        // Service-side assembly formatter.
        services.AddSingleton<WeltaVio.Core.Diagnostics.IRenderFailureReportFormatter, WeltaVio.Core.Diagnostics.RenderFailureReportFormatter>();
        // Unified message query repository — single source of truth for per-chat message pages.
        services.AddScoped<WeltaVio.Service.Interfaces.IMessageQueryRepository, WeltaVio.Service.Repositories.MessageQueryRepository>();
        // Shared attachment file resolver — single source of truth for the
        // iPhone backup file-storage-scheme path.
        services.AddScoped<WeltaVio.Service.Services.IAttachmentFileResolver, WeltaVio.Service.Services.AttachmentFileResolver>();
        // Process-restart-recovery marker registry (idempotent).
        services.AddSingleton<WeltaVio.Service.Export.ExportJobRegistry>();
        // Per-device export output path.
        services.AddSingleton<WeltaVio.Service.Export.ExportOutputPathResolver>();
        services.AddSingleton<WeltaVio.Service.Export.IPreviewRenderCache, WeltaVio.Service.Export.PreviewRenderCache>();
        // The preview cache and message page cache are each exposed a second time as ICache by
        // forwarding to the same singleton, so enumerating ICache reaches the same instances that
        // their own interfaces return.
        services.AddSingleton<WeltaVio.Service.Caching.ICache>(provider =>
            provider.GetRequiredService<WeltaVio.Service.Export.IPreviewRenderCache>());
        services.AddSingleton<WeltaVio.Service.Caching.IMessagePageCache, WeltaVio.Service.Caching.MessagePageCache>();
        services.AddSingleton<WeltaVio.Service.Caching.ICache>(provider =>
            provider.GetRequiredService<WeltaVio.Service.Caching.IMessagePageCache>());
        services.AddHostedService<WeltaVio.Service.Caching.CacheMetricsReporter>();
        // Error-isolated per-page thumbnail plane.
        services.AddSingleton<PreviewPageRasterizer>();
        // Out-of-band export template persistence + fixed-root path resolution.
        services.AddSingleton<IExportTemplateService, ExportTemplateService>();
        // Live HTML + PDF export over the shared
        // service SQLite store; artifact packaging is owned by the singleton
        // IArchivePackager.
        services.AddSingleton<IArchivePackager, ArchivePackager>();
        // Scoped: its redaction snapshots go to the redaction store of the request's device.
        services.AddScoped<PdfExportEngine>(provider =>
            new PdfExportEngine(
                provider.GetRequiredService<ILogger<PdfExportEngine>>(),
                provider.GetRequiredService<IArchivePackager>(),
                null,
                new ScopedRedactionSnapshotWriter(provider),
                provider.GetRequiredService<ILicenseAggregator>(),
                null));

        // Export-request pagination hydration (single call site in
        // ExportController.ExecuteExportCoreAsync). Scoped because it injects
        // IScopedConnectionFactory (Scoped) and IServiceScopeFactory.
        services.AddScoped<Service.Export.ExportRequestHydrator>();

        services.AddScopedWithLogging<IForeignKeyValidator, ForeignKeyValidator>();

        // Report writer service
        services.AddScoped<WeltaVio.Core.Services.ExtractionReportWriter>();

        // This placeholder has an empty UDID and backup path, a zero duration and empty
        // collections. Anything that does resolve it from the container gets this empty report,
        // not a real extraction result.
        services.AddScoped<ExtractionReport>(provider =>
        {
            // This factory method is never actually called - Orchestra uses the injected instance.
            // It exists only to satisfy DI registration requirements for the constructor parameter.
            var dummySummary = new ExtractionSummary
            {
                DeviceUdid = string.Empty,
                BackupPath = string.Empty,
                GeneratedAt = DateTime.UtcNow,
                Duration = TimeSpan.Zero
            };
            return new ExtractionReport
            {
                Summary = dummySummary,
                Statistics = new Dictionary<string, long>(),
                AnomalySamples = new Dictionary<string, List<string>>()
            };
        });

        // Extraction services - split from IExtractionService for Single Responsibility.
        services.AddScopedWithLogging<IChatExtractor, ChatExtractor>();
        services.AddScopedWithLogging<IMessageExtractor, MessageExtractor>();

        services.AddScopedWithLogging<IDeletionDetector, DeletionDetector>();
        services.AddScopedWithLogging<ICheckpointManager, CheckpointManager>();
        // Foreign-key validator (rows_refused_fk_violation).
        services.AddScopedWithLogging<IForeignKeyValidator, ForeignKeyValidator>();

        return services;
    }

    /// <summary>
    /// Registers transient services (per-invocation lifetime).
    /// </summary>
    private static IServiceCollection AddTransientServices(this IServiceCollection services)
    {
        return services;
    }

    /// <summary>Detects test environments where all storage paths are empty.</summary>
    private static bool IsTestEnvironment(StorageConfiguration config)
    {
        // All five must be blank. Setting any single path makes the configuration count as
        // production, and the remaining blank paths are then left as they are.
        return string.IsNullOrWhiteSpace(config.Backups) &&
               string.IsNullOrWhiteSpace(config.Databases) &&
               string.IsNullOrWhiteSpace(config.Reports) &&
               string.IsNullOrWhiteSpace(config.Attachments) &&
               string.IsNullOrWhiteSpace(config.Logs);
    }
}
