using FFMpegCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WeltaVio.Service.Authentication;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Endpoints;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Hubs;
using WeltaVio.Service.Infrastructure;
using Shared.Environment;

public class Program
{
    /// <summary>
    /// Resolve the port from the environment override or the configuration and log it.
    /// </summary>
    internal static int ResolveConfiguredPort(ServiceConfiguration config)
    {
        int? envPort = null;
        string? envPortStr = EnvironmentalTruth.Get("WeltaVio_PORT");
        // A value that does not parse, such as "abc" or "99999999999", is ignored and the
        // configured port is used instead.
        if (!string.IsNullOrEmpty(envPortStr) &&
            int.TryParse(envPortStr, out int parsed))
        {
            envPort = parsed;
        }

        int port = PortHelper.GetConfiguredPort(envPort, config.Port);

        // Log which user and port for multi-user scenarios
        try
        {
            // WindowsIdentity throws off Windows or when no identity is available; the catch keeps
            // the port log line in that case.
            using var identity = WindowsIdentity.GetCurrent();
            Log.Information("Starting service for user {UserName} on port {Port}", identity.Name, port);
        }
        catch
        {
            Log.Information("Starting service on port {Port}", port);
        }

        return port;
    }

    /// <summary>
    /// Load configuration from the shared service configuration file.
    /// </summary>
    internal static ServiceConfiguration LoadConfiguration()
    {
        return LoadConfigurationFromPath(WeltaVioPaths.SharedFile("service.config.json"));
    }

    /// <summary>
    /// Load configuration from file path. Used by production startup and testable independently.
    /// Returns configuration with path posture computed.
    /// </summary>
    internal static ServiceConfiguration LoadConfigurationFromPath(string configPath)
    {
        // The defaults stay in place when the file is missing, empty, yields null or throws, so
        // startup never fails on configuration.
        var config = CreateStartupDefaultConfiguration();

        try
        {
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                var options = new JsonSerializerOptions
                {
                    Converters = { new JsonStringEnumConverter() },
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                var loaded = JsonSerializer.Deserialize<ServiceConfiguration>(json, options);
                if (loaded is not null)
                {
                    config = loaded;
                    Console.WriteLine($"Loaded configuration from: {configPath}");
                    // Normalization and backfill run only on a loaded file; the startup defaults
                    // skip them.
                    foreach (string migratedProfile in BackupConfiguration.Normalize(config))
                    {
                        Console.WriteLine($"Normalized configuration: {migratedProfile}");
                    }
                    config.Storage.BackfillFromDefault();
                }
                else
                {
                    Console.WriteLine("Warning: Failed to deserialize config file, using defaults");
                }
            }
            else
            {
                Console.WriteLine($"Configuration file not found at {configPath}, using defaults");
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error is reported on the console, because Serilog is not
            // configured yet at this point.
            Console.WriteLine($"Warning: Failed to read config: {ex.Message}");
            Console.WriteLine("Using default configuration");
        }

        // Resolve the machine root and apply the per-surface storage scope.
        string machineRoot = StorageSurfaceScope.ResolveMachineRoot(config.Storage);
        StorageSurfaceScope.Apply(config.Storage, machineRoot, EnvironmentalTruth.CurrentWorkspace);

        // Posture line: resolved storage paths, config root and port.
        Console.WriteLine(WorkspaceCollision.Posture(StoragePosture(config, machineRoot)));
        return config;
    }

    /// <summary>Per-surface truth for the posture line: resolved path + whether it's
    /// workspace-private, followed by the config root and the resolved port. A
    /// machine-scoped surface never counts as workspace-private.</summary>
    internal static (string Name, string Path, bool IsWorkspacePrivate)[] StoragePosture(
        ServiceConfiguration config, string machineRoot)
    {
        var rows = new List<(string, string, bool)>();
        // One row per StorageSurface value, in enum order; an unset surface reports the machine
        // root, since that is its derived default.
        rows.AddRange(((StorageSurface[])Enum.GetValues(typeof(StorageSurface))).Select(surface =>
            (surface.ToString().ToLowerInvariant(),
             StorageSurfaceScope.Read(config.Storage, surface) ?? machineRoot,  // unset → derived default = machine root
             !StorageSurfaceScope.IsMachineScoped(surface) && IsWorkspacePrivate(machineRoot))));
        // Reports true when the shared config location differs from the derived storage root,
        // meaning it has been redirected.
        rows.Add(("config-root", WeltaVioPaths.SharedFile(), IsRedirectedConfigRoot()));
        // PORT — resolved the same way ResolveConfiguredPort does, so the posture line states
        // the port this service binds.
        rows.Add(("port", GetConfiguredPortForPosture(config), HasEnvOverride("WeltaVio_PORT")));
        return rows.ToArray();
    }

    /// <summary>True when the workspace root for the machine root differs from the machine root itself.</summary>
    private static bool IsWorkspacePrivate(string machineRoot) =>
        !string.Equals(EnvironmentalTruth.RootFor(machineRoot), machineRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>Env override present at process level — a blank value counts as unset.</summary>
    private static bool HasEnvOverride(string name) =>
        !string.IsNullOrWhiteSpace(EnvironmentalTruth.Get(name));

    private static bool IsRedirectedConfigRoot() =>
        !string.Equals(WeltaVioPaths.SharedFile(), WeltaVioPaths.DerivedStorageRoot,
            StringComparison.OrdinalIgnoreCase);

    private static string GetConfiguredPortForPosture(ServiceConfiguration config)
    {
        // A missing or unparsable variable gives null here, which matches ResolveConfiguredPort,
        // so the posture port is the same one that gets bound.
        int? envPort = int.TryParse(EnvironmentalTruth.Get("WeltaVio_PORT"), out int p) ? (int?)p : null;
        return PortHelper.GetConfiguredPort(envPort, config.Port).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Create default configuration. Used as fallback when config file cannot be loaded.
    /// Ensures production has minimum viable configuration.
    /// </summary>
    private static ServiceConfiguration CreateStartupDefaultConfiguration()
    {
        return new ServiceConfiguration
        {
            MinimumLogLevel = Microsoft.Extensions.Logging.LogLevel.Information,
            EnableAutoBackup = true,
            AutoBackupDelay = TimeSpan.FromSeconds(5),
            ShowNotifications = true
        };
    }

    private static async Task Main(string[] args)
    {
        var config = LoadConfiguration();

        (Serilog.Core.LoggingLevelSwitch serilogLogLevel, Serilog.Core.LoggingLevelSwitch serilogMicrosoftLogLevel, Serilog.Core.LoggingLevelSwitch serilogSystemLogLevel, Serilog.Core.LoggingLevelSwitch serilogNetimobiledeviceLogLevel, Serilog.Core.LoggingLevelSwitch serilogFacadeLogLevel) = ConfigureSerilog(config);

        try
        {
            // The Serilog logger exists only after ConfigureSerilog, so nothing before this line
            // can use Log.
            Log.Information("WeltaVio Service is starting (v{Version})", "1.1.41+1be2faee0b");

            // Configure FFMpegCore to use bundled binaries, else the ones on the PATH
            var ffmpegFolder = FFmpegLocator.BinaryFolder();
            var ffmpegPath = Path.Combine(ffmpegFolder, FFmpegLocator.ExecutableName("ffmpeg"));
            var ffprobePath = Path.Combine(ffmpegFolder, FFmpegLocator.ExecutableName("ffprobe"));

            // Only the folder is configured; the two paths are computed just for the log line, and
            // their existence is not checked.
            GlobalFFOptions.Configure(options =>
            {
                options.BinaryFolder = ffmpegFolder;
            });

            Log.Information("FFMpegCore configured: ffmpeg={FFmpegPath}, ffprobe={FFprobePath}", ffmpegPath, ffprobePath);

            // QuestPDF refuses to render until a licence type is chosen. Community is its free licence; a user
            // who does not qualify for it sets their own here.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            var builder = WebApplication.CreateBuilder(args);

            var port = ResolveConfiguredPort(config);

            // Add HTTP binding on loopback
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

            builder.Services.AddHostFiltering(options =>
            {
                options.AllowedHosts = ["127.0.0.1", "localhost", "[::1]"];
                options.AllowEmptyHosts = false;
            });
            builder.Services.AddSingleton(new KestrelPortHolder(port));
            builder.Services.AddHostedService<KestrelLifetimeLogger>();

            // Expose the Serilog level switches so log levels can be changed at runtime
            var loggingSwitches = new LoggingLevelSwitches(
                serilogLogLevel,
                serilogMicrosoftLogLevel,
                serilogSystemLogLevel,
                serilogNetimobiledeviceLogLevel,
                serilogFacadeLogLevel
            );

            builder.Services.AddSingleton(loggingSwitches);

            // Generate or retrieve auth token (skip for tests)
            string token;
            if (builder.Environment.EnvironmentName != "Test")
            {
                // A new token is issued on every start, so clients must reread the token file
                // after a service restart.
                token = AuthTokenManager.GenerateToken();
                AuthTokenManager.WriteTokenToFile(token);
                Log.Information("Auth token written to: {TokenPath}", AuthTokenManager.TokenFilePath());
            }
            else
            {
                // Only the "Test" environment gets this fixed token, so integration tests never
                // write a token file; every other environment gets a fresh token each start.
                token = "test-token-for-integration-tests";
            }
            builder.Services.AddSingleton(new BearerTokenAuthHandler.TokenHolder(token));

            // Per-session web-token signer, separate from the local bearer token above.
            builder.Services.AddSingleton<WeltaVio.Service.Auth.ScopedWebTokenManager>();

            // Configure authentication with bearer token scheme
            builder.Services.AddAuthentication("Bearer")
                .AddScheme<AuthenticationSchemeOptions, BearerTokenAuthHandler>(
                    "Bearer", options => { });

            // Require authentication on all endpoints by default; web tokens are further
            // confined by WebTokenScopeMiddleware.
            builder.Services.AddAuthorization(options =>
            {
                // The fallback policy applies to every endpoint that declares no policy of its
                // own, so a newly mapped endpoint is closed unless it opts out explicitly.
                options.FallbackPolicy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .Build();
            });

            // Production hosting with health checks
            builder.Services.AddHealthChecks();

            // Add SignalR for real-time event notifications
            builder.Services.AddSignalR(options =>
            {
                options.KeepAliveInterval = TimeSpan.FromSeconds(4);
            });

            builder.Services.AddWeltaVioServices(config);

            // Give hosted services time to stop on shutdown
            builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(30));

            var app = builder.Build();

            // Runs after Build and before RunAsync, so no request can reach the redaction store
            // before it is reset; every start begins with an empty redaction database.
            ResetRedactionDatabase();

            // CONTRACT: initialize StateManagerProvider for any static code that needs global state access
            Log.Information("Initializing StateManagerProvider for global state access in logging");
            var deviceStateManager = app.Services.GetRequiredService<WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager>();
            // Must run before RunAsync so that static code reading global state finds the instance
            // once requests and hosted services start.
            StateManagerProvider.SetInstance(deviceStateManager);
            Log.Information("StateManagerProvider initialized successfully");

            // Production hosting
            {
                // Host filtering runs before authentication so an unexpected Host header is
                // rejected early.
                app.UseHostFiltering();

                // Add authentication and authorization middleware
                app.UseAuthentication();
                // Authentication has to run before authorization so the fallback policy sees the
                // bearer identity.
                app.UseAuthorization();

                // Web-token endpoint allow-list, layered on top of the authorization policy.
                app.UseMiddleware<WebTokenScopeMiddleware>();

                // Add health check and SignalR endpoints
                app.MapHealthChecks("/health").RequireAuthorization();
                app.MapHub<EventHub>("/hubs/events").RequireAuthorization();
                app.MapMessagingEndpoints();
                app.MapThumbnailEndpoints();
                app.MapRedactionEndpoints();
                app.MapEntitlementEndpoints();
                app.MapAppleHealthEndpoints();
                app.MapExportEndpoints();
                app.MapExportDownloadEndpoints();
                app.MapMediaStreamingEndpoints();
                app.MapWebSessionEndpoints();
                app.MapSpaHostEndpoints();
                app.MapClientLogEndpoints();
            }

            // The port is resolved again here with the same inputs as before, so the persisted
            // value matches the URL Kestrel was given.
            var configuredPort = ResolveConfiguredPort(config);
            // Written before RunAsync, so the file names the configured port even if binding then
            // fails.
            PersistBoundPort(configuredPort);

            Log.Information("===== STARTING APPLICATION =====");
            Log.Information("About to call app.RunAsync() - Kestrel should start listening on port {Port}", configuredPort);
            Log.Information("If app cannot connect, check that Kestrel binding succeeds");
            Log.Information("================================");

            await app.RunAsync();

            Log.Information("===== APPLICATION STOPPED =====");
            Log.Information("WeltaVio Service stopped cleanly");
            Log.Information("If you see this immediately after startup, the app exited prematurely");
            Log.Information("================================");
        }
        catch (IOException ioEx) when (ioEx.Message.Contains("Failed to bind to address"))
        {
            var configuredPort = ResolveConfiguredPort(config);
            Log.Fatal("FAILED TO START: Port {Port} is already in use by another application.", configuredPort);
            Log.Fatal("This is your user-specific calculated port. Both service and app must use the same port.");
            Log.Fatal("");
            Log.Fatal("Solutions:");
            Log.Fatal("  1. Find and stop the application using port {Port}:", configuredPort);
            Log.Fatal("     netstat -ano | findstr :{Port}", configuredPort);
            Log.Fatal("     taskkill /PID <PID> /F");
            Log.Fatal("");
            Log.Fatal("  2. Set a different port in service.config.json:");
            Log.Fatal("     \"Port\": 5299  (or any free port)");
            Log.Fatal("     Important: App must use same port via WeltaVio_PORT env var");
            Log.Fatal("");
            Log.Fatal("  3. Set WeltaVio_PORT environment variable:");
            Log.Fatal("     set WeltaVio_PORT=5299");
            Log.Fatal("     (Both service and app will use this port)");
            // Rethrown after logging so the process exits with a failure instead of running
            // without a listener.
            throw;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "WeltaVio Service terminated unexpectedly");
            throw;
        }
        finally
        {
            // Flushes buffered sinks, including the event log, on both clean exit and fatal
            // rethrow.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Persist the bound port to the data folder so the app and log tools running in the
    /// user session can discover it.
    /// </summary>
    internal static void PersistBoundPort(int port)
    {
        try
        {
            string portFile = WeltaVioPaths.DataFile(".service-port");
            Directory.CreateDirectory(Path.GetDirectoryName(portFile)!);
            File.WriteAllText(portFile, port.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Return the log level unchanged if it is a defined value; otherwise fall back to Information.
    /// </summary>
    internal static Microsoft.Extensions.Logging.LogLevel ValidateLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
    {
        // Covers numeric casts from configuration that do not map to a named level, such as 42.
        if (!Enum.IsDefined(typeof(Microsoft.Extensions.Logging.LogLevel), logLevel))
        {
            Console.WriteLine($"Warning: Invalid log level '{logLevel}', defaulting to Information");
            return Microsoft.Extensions.Logging.LogLevel.Information;
        }
        return logLevel;
    }

    /// <summary>
    /// Map a Microsoft log level to the matching Serilog level.
    /// </summary>
    internal static LogEventLevel ToSerilogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
    {
        return logLevel switch
        {
            Microsoft.Extensions.Logging.LogLevel.Trace => LogEventLevel.Verbose,
            Microsoft.Extensions.Logging.LogLevel.Debug => LogEventLevel.Debug,
            Microsoft.Extensions.Logging.LogLevel.Information => LogEventLevel.Information,
            Microsoft.Extensions.Logging.LogLevel.Warning => LogEventLevel.Warning,
            Microsoft.Extensions.Logging.LogLevel.Error => LogEventLevel.Error,
            Microsoft.Extensions.Logging.LogLevel.Critical => LogEventLevel.Fatal,
            Microsoft.Extensions.Logging.LogLevel.None => LogEventLevel.Fatal + 1,
            _ => LogEventLevel.Information
        };
    }

    /// <summary>
    /// Configure the global Serilog logger: console, rotating service/app log files and,
    /// on Windows, the event log for warnings and worse. Returns the runtime level switches.
    /// </summary>
    private static (LoggingLevelSwitch, LoggingLevelSwitch, LoggingLevelSwitch, LoggingLevelSwitch, LoggingLevelSwitch) ConfigureSerilog(ServiceConfiguration config)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.InputEncoding = Encoding.UTF8;

        string logDirectory = LogDirectoryResolver.Resolve(config.Storage);
        Directory.CreateDirectory(logDirectory);

        // Keep the previous sessions' logs instead of overwriting them
        LogFileArchiver.ArchiveAndPrune(logDirectory, "service.log", 10);
        LogFileArchiver.ArchiveAndPrune(logDirectory, "app.log", 10);

        // Logging:LogLevel:Default wins over MinimumLogLevel when present; Microsoft and System
        // default to Warning.
        var effectiveLogLevel = ValidateLogLevel(config.Logging?.LogLevel?.Default ?? config.MinimumLogLevel);
        var microsoftLogLevel = config.Logging?.LogLevel?.Microsoft ?? Microsoft.Extensions.Logging.LogLevel.Warning;
        var systemLogLevel = config.Logging?.LogLevel?.System ?? Microsoft.Extensions.Logging.LogLevel.Warning;

        Console.WriteLine($"Using log level: {effectiveLogLevel}");
        if (config.Logging?.LogLevel is not null)
        {
            Console.WriteLine($"Microsoft log level: {microsoftLogLevel}");
            Console.WriteLine($"System log level: {systemLogLevel}");
        }

        var logLevelSwitch = new LoggingLevelSwitch(ToSerilogLevel(effectiveLogLevel));
        var microsoftLevelSwitch = new LoggingLevelSwitch(ToSerilogLevel(microsoftLogLevel));
        var systemLevelSwitch = new LoggingLevelSwitch(ToSerilogLevel(systemLogLevel));
        // Diagnostic logging raises Netimobiledevice to Debug and the repository and query-logger
        // namespaces to Debug; otherwise they stay at Warning and at the main level.
        var netimobiledeviceLevelSwitch = new LoggingLevelSwitch(config.EnableDiagnosticLogging ? LogEventLevel.Debug : LogEventLevel.Warning);
        Console.WriteLine("Netimobiledevice diagnostic logging: " + (config.EnableDiagnosticLogging ? "ON (Debug)" : "OFF (Warning)"));
        var facadeLevelSwitch = new LoggingLevelSwitch(config.EnableDiagnosticLogging ? LogEventLevel.Debug : ToSerilogLevel(effectiveLogLevel));

        const string fileTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{ThreadId}] {Message:lj}{DeviceUdidToken}{NewLine}{Exception}";

        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(logLevelSwitch)
            .MinimumLevel.Override("Microsoft", microsoftLevelSwitch)
            .MinimumLevel.Override("System", systemLevelSwitch)
            .MinimumLevel.Override("Netimobiledevice", netimobiledeviceLevelSwitch)
            .MinimumLevel.Override("WeltaVio.Service.Repositories", facadeLevelSwitch)
            .MinimumLevel.Override("WeltaVio.Service.Infrastructure.DatabaseQueryLogger", facadeLevelSwitch)
            .MinimumLevel.Override("WeltaVio.Service.Authentication", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .Enrich.WithMachineName()
            .WriteTo.Console(outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(logDirectory, "service.log"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: fileTemplate,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                buffered: false,
                shared: false,
                flushToDiskInterval: TimeSpan.Zero,
                rollingInterval: RollingInterval.Infinite,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 10)
            .WriteTo.Logger(webAppLogger => webAppLogger
                .Filter.ByIncludingOnly(WebAppLogRouting.IsWebAppClientLogEvent)
                .WriteTo.File(
                    Path.Combine(logDirectory, "app.log"),
                    restrictedToMinimumLevel: LogEventLevel.Warning,
                    outputTemplate: fileTemplate,
                    fileSizeLimitBytes: 20 * 1024 * 1024,
                    buffered: false,
                    shared: false,
                    flushToDiskInterval: TimeSpan.Zero,
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 10));

        if (OperatingSystem.IsWindows())
        {
            loggerConfiguration.WriteTo.EventLog(
                "WeltaVioService",
                manageEventSource: false,
                outputTemplate: "{Message}{NewLine}{Exception}",
                restrictedToMinimumLevel: LogEventLevel.Warning);
        }

        Log.Logger = loggerConfiguration.CreateLogger();
        return (logLevelSwitch, microsoftLevelSwitch, systemLevelSwitch, netimobiledeviceLevelSwitch, facadeLevelSwitch);
    }

    /// <summary>
    /// Delete the redaction database and its WAL/SHM side files at startup.
    /// </summary>
    internal static void ResetRedactionDatabase()
    {
        try
        {
            string databasePath = WeltaVioPaths.DataFile("redactions.db");
            if (File.Exists(databasePath))
            {
                File.Delete(databasePath);
            }
            // The WAL and SHM side files are removed too, because a leftover journal could
            // otherwise be replayed into the fresh database.
            foreach (string sideFile in new[] { databasePath + "-wal", databasePath + "-shm" })
            {
                if (File.Exists(sideFile))
                {
                    File.Delete(sideFile);
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
