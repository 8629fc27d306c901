using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using Shared.Environment;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// File-based configuration manager that loads service configuration from a JSON file.
/// Supports hot-reload when configuration file changes on disk.
/// </summary>
public class FileConfigurationManager : ComponentBase, IConfigurationManager, IDisposable
{
    private const string DefaultConfigFileName = "service.config.json";
    
    private readonly string _configFilePath;
    private readonly JsonConfigurationStore<ServiceConfiguration> _store;
    private readonly SemaphoreSlim _configLock = new(1, 1);
    
    private FileSystemWatcher? _fileWatcher;
    private ServiceConfiguration? _currentConfiguration;
    private CancellationTokenSource? _debounceCts;
    private bool _disposed;
    private bool _fileWatcherInitialized;

    /// <summary>
    /// Event raised when configuration is changed and hot-reloaded.
    /// </summary>
    public event EventHandler<ServiceConfiguration>? ConfigurationChanged;

    /// <summary>
    /// Initializes a new instance of <see cref="FileConfigurationManager"/>.
    /// </summary>
    public FileConfigurationManager(ILogger<FileConfigurationManager> logger, string? customConfigPath = null)
        : this(logger, new AtomicFileWriter(), customConfigPath)
    {
    }

    /// <summary>
    /// Test seam: lets a test inject the <see cref="AtomicFileWriter"/> to drive the
    /// failure branch. Production uses the public constructor.
    /// </summary>
    internal FileConfigurationManager(ILogger<FileConfigurationManager> logger, AtomicFileWriter fileWriter,
        string? customConfigPath = null)
        : base(logger, "Config")
    {
        // Null-guard the injected writer loudly. Production never passes null.
        ArgumentNullException.ThrowIfNull(fileWriter);

        // Determine config file path
        _configFilePath = !string.IsNullOrEmpty(customConfigPath) 
            ? customConfigPath 
            : WeltaVioPaths.SharedFile(DefaultConfigFileName);
        _store = new JsonConfigurationStore<ServiceConfiguration>(_configFilePath, fileWriter);

        LogInfo("Configuration file path: {ConfigPath}", _configFilePath);
        
        // LAZY INITIALIZATION: Do NOT create FileSystemWatcher here to avoid blocking service startup.
        // Watcher will be initialized on first configuration access.

        // Ensure config directory exists
        var configDirectory = Path.GetDirectoryName(_configFilePath);
        // Directory creation errors are not caught and will make the constructor throw.
        if (!string.IsNullOrEmpty(configDirectory) && !Directory.Exists(configDirectory))
        {
            Directory.CreateDirectory(configDirectory);
            LogInfo("Created configuration directory: {Directory}", configDirectory);
        }

        // If config file doesn't exist, log a WARNING
        if (!File.Exists(_configFilePath))
        {
            LogWarning("⚠️  Configuration file not found at: {ConfigPath}", _configFilePath);
            LogWarning("Creating default configuration. If you had custom Storage paths, they will be lost.");
            LogWarning("This suggests the config file was deleted or is in the wrong location.");
            
            var defaultConfig = CreateDefaultConfiguration();
            // The write blocks the constructor. A failure is only logged, so the file may still be
            // missing and later loads will return unsaved defaults.
            SaveConfigurationSync(defaultConfig);
        }
        else
        {
            LogInfo("✓ Configuration file found at: {ConfigPath}", _configFilePath);
        }
    }

    /// <summary>
    /// Retrieves the current service configuration from the file.
    /// </summary>
    public async Task<ServiceConfiguration> GetConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // If the token is cancelled while waiting, the exception is thrown before the try, so
        // Release is not called for a lock that was never taken.
        await _configLock.WaitAsync(cancellationToken);
        try
        {
            // LAZY: Initialize watcher on first configuration access, not in constructor.
            EnsureFileWatcherInitialized();

            // Once loaded, the same instance is returned on every call. Hot-reload updates this
            // instance in place rather than replacing it, so callers may keep the reference.
            if (_currentConfiguration != null)
            {
                return _currentConfiguration;
            }

            _currentConfiguration = await LoadConfigurationInternalAsync(cancellationToken);
            return _currentConfiguration;
        }
        finally
        {
            _configLock.Release();
        }
    }

    /// <summary>
    /// Ensures the FileSystemWatcher is initialized (lazy initialization).
    /// </summary>
    private void EnsureFileWatcherInitialized()
    {
        // The flag is set only on success, so a watcher that failed to start is tried again on the
        // next configuration access.
        if (_fileWatcherInitialized || _disposed)
            return;

        var configDirectory = Path.GetDirectoryName(_configFilePath);
        if (!string.IsNullOrEmpty(configDirectory))
        {
            try
            {
                // Only files named DefaultConfigFileName in the config directory are watched. A
                // custom path with a different file name gets no hot-reload events.
                _fileWatcher = new FileSystemWatcher(configDirectory, DefaultConfigFileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                _fileWatcher.Changed += OnConfigFileChanged;
                _fileWatcher.Created += OnConfigFileChanged;
                // A file renamed onto the config name raises Renamed rather than Changed or
                // Created, so all three events lead to the same reload.
                _fileWatcher.Renamed += OnConfigFileChanged;
                _fileWatcher.EnableRaisingEvents = true;
                _fileWatcherInitialized = true;
                LogInfo("File watcher initialized for configuration hot-reload");
            }
            catch (Exception ex)
            {
                LogWarning("Failed to initialize file watcher for hot-reload: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Updates the service configuration and saves it to the file.
    /// </summary>
    public async Task UpdateConfigurationAsync(ServiceConfiguration configuration, CancellationToken cancellationToken = default)
    {
        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        // Validation runs before the lock is taken. Invalid input therefore throws without
        // touching the file or the cached configuration.
        ValidateConfiguration(configuration);

        await _configLock.WaitAsync(cancellationToken);
        try
        {
            // Preserve any part the service does not own before the whole-document
            // rewrite below destroys it. Read this from disk rather than the previous
            // in-memory configuration.
            await RefreshExternallyOwnedSectionsAsync(configuration, cancellationToken).ConfigureAwait(false);

            // The cache is updated only after the write returns. If the write throws, the cache
            // keeps the previous configuration. An existing instance is updated in place.
            await WriteExcludingStorageOverrideAsync(configuration, cancellationToken);
            if (_currentConfiguration != null) CopyConfigurationInPlace(configuration, _currentConfiguration);
            else _currentConfiguration = configuration;
            LogInfo("Configuration updated successfully");
        }
        finally
        {
            _configLock.Release();
        }
    }

    /// <summary>
    /// Re-reads the sections another subsystem owns (window placement) and carries them over,
    /// so a concurrent window-placement save is not overwritten by this whole-document write.
    ///
    /// Only applied when the file on disk holds a parsable section: a missing or
    /// broken file must not veto the very write that is repairing it.
    /// </summary>
    private async Task RefreshExternallyOwnedSectionsAsync(ServiceConfiguration configuration, CancellationToken cancellationToken)
    {
        try
        {
            // A clean file missing the section reads back null, which correctly leaves the
            // caller's configuration untouched; a broken file throws and is caught below.
            var onDisk = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A missing file, an empty file or a file without a WindowBounds section gives null
            // here. The caller's placement is then left as it was, so this step never blocks the
            // write that recreates the file.
            if (onDisk?.WindowBounds is not { } placement)
            {
                return;
            }

            // Fields are copied into the caller's existing WindowBounds instance rather than
            // replacing the reference, so anyone holding that object sees the on-disk placement.
            configuration.WindowBounds.X = placement.X;
            configuration.WindowBounds.Y = placement.Y;
            configuration.WindowBounds.Width = placement.Width;
            configuration.WindowBounds.Height = placement.Height;
            configuration.WindowBounds.Maximized = placement.Maximized;
        }
        catch (Exception ex)
        {
            // Any failure is only logged and the write still goes ahead with the caller's own
            // placement values.
            LogWarning(
                "Could not re-read externally-owned config sections before write; a concurrent window-placement save may be lost: {Error}",
                ex.Message);
        }
    }

    /// <summary>
    /// Loads configuration from the file without acquiring locks (internal method).
    /// </summary>
    private async Task<ServiceConfiguration> LoadConfigurationInternalAsync(CancellationToken cancellationToken)
    {
        try
        {
            var config = await _store.ReadAsync(cancellationToken);

            // A null read means the file is missing or empty. Defaults are returned but not
            // written to disk here.
            if (config == null)
            {
                LogWarning("Configuration file not found or empty, using defaults");
                return CreateDefaultConfiguration();
            }

            // Normalization runs before validation so that stale values it migrates can pass the
            // range checks. A validation failure throws and falls to the catch blocks, which
            // return defaults without writing them.
            var migrated = NormalizeConfiguration(config);
            ValidateConfiguration(config);

            // Canonicalize is on the left of the || so it always runs. If migrated were evaluated
            // first and were true, the short-circuit would skip canonicalization.
            var storageRewritten = CanonicalizeStorageForFile(config.Storage) || migrated;
            if (storageRewritten)
            {
                LogInfo("Rewriting configuration file in canonical Storage.Default form");
                try
                {
                    // The write happens before ResolveAndCanonicalizeStoragePaths below, so the
                    // file gets the canonical Default form and never the resolved absolute paths.
                    await WriteExcludingStorageOverrideAsync(config, cancellationToken);
                }
                catch (Exception rewriteEx)
                {
                    // A failed rewrite is logged only. The loaded configuration is still returned,
                    // and the same rewrite is tried again on the next load.
                    LogWarning("Failed to rewrite canonical configuration: {Error}", rewriteEx.Message);
                }
            }

            // Resolution fills in effective paths in memory only. The file was already written
            // above, so these values are never persisted by the load path.
            ResolveAndCanonicalizeStoragePaths(config.Storage);
            LogInfo("Configuration loaded successfully");
            
            return config;
        }
        catch (System.Text.Json.JsonException jsonEx)
        {
            // JsonException is caught before the general handler so malformed JSON gets its own
            // log message. Both handlers fall back to defaults without touching the file.
            LogException(jsonEx, "Malformed JSON in configuration file, using defaults");
            return CreateDefaultConfiguration();
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            LogException(ex, "Error loading configuration, using defaults");
            return CreateDefaultConfiguration();
        }
    }

    /// <summary>
    /// Saves configuration using atomic write pattern (synchronous version for use in constructor).
    /// </summary>
    private void SaveConfigurationSync(ServiceConfiguration configuration)
    {
        try
        {
            _store.WriteAsync(configuration, default).GetAwaiter().GetResult();
            LogInfo("Default configuration file created");
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to save default configuration");
        }
    }

    /// <summary>
    /// Creates a default ServiceConfiguration with sensible defaults.
    /// </summary>
    private static ServiceConfiguration CreateDefaultConfiguration()
    {
        // A default service config must not carry workspace-derived paths.
        var defaultRoot = StorageRootOverride.WithoutWorkspaceDerivedPaths(new StorageConfiguration
        {
            Default = StorageRoot.Resolve()
        }).Default;

        return new ServiceConfiguration
        {
            // No endpoint persisted by default.
            Port = null,
            Backup = new BackupConfiguration
            {
                DeviceStabilizationDelay = TimeSpan.FromSeconds(5),
                PasscodeTimeout = TimeSpan.FromMinutes(3),
                DefaultBackupInterval = TimeSpan.FromHours(24),
                BackupFailureRetryInterval = TimeSpan.FromMinutes(15),
                InactivityTimeout = TimeSpan.FromMinutes(10),
                EnableStateValidation = true
            },
            Ipc = new IpcConfiguration
            {
                ClientTimeout = TimeSpan.FromSeconds(30),
                CommandTimeout = TimeSpan.FromSeconds(30),
                KeepAliveInterval = TimeSpan.FromSeconds(20),
                StatusBroadcastThrottleInterval = TimeSpan.FromMilliseconds(200),
                ConnectionRetryDelay = TimeSpan.FromSeconds(1),
                ReconnectionDelaysMs = new[] { 1000, 2000, 4000, 8000, 16000, 16000, 16000, 16000, 16000, 16000 }
            },
            Logging = new LoggingConfiguration
            {
                LogLevel = new LogLevelConfiguration
                {
                    Default = Microsoft.Extensions.Logging.LogLevel.Information,
                    Microsoft = Microsoft.Extensions.Logging.LogLevel.Warning,
                    System = Microsoft.Extensions.Logging.LogLevel.Warning
                }
            },
            Storage = new StorageConfiguration
            {
                Default = defaultRoot
                // Subdirectory paths (Backups/Databases/Reports/Logs/Thumbnails) are NOT
                // persisted: they derive from Default at use time.
            },
            Notifications = new NotificationConfiguration
            {
                PasscodeRequired = NotificationMode.ToastAndSound,
                BackupError = NotificationMode.Toast,
                ExtractionError = NotificationMode.Toast,
                ExtractionComplete = NotificationMode.Toast,
                BackupComplete = NotificationMode.Off,
                CooldownMinutes = 5
            }
        };
    }

    /// <summary>
    /// Validates the configuration for correctness and consistency.
    /// </summary>
    private void ValidateConfiguration(ServiceConfiguration configuration)
    {
        // Port is nullable (no endpoint persisted by default). A null Port is
        // legitimate and must not fail validation.
        if (configuration.AutoBackupDelay < TimeSpan.Zero)
            throw new InvalidOperationException("AutoBackupDelay cannot be negative");

        if (configuration.Backup.DeviceStabilizationDelay < TimeSpan.Zero)
            throw new InvalidOperationException("Backup.DeviceStabilizationDelay cannot be negative");

        if (configuration.Backup.PasscodeTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException("Backup.PasscodeTimeout must be positive");

        if (configuration.Backup.DefaultBackupInterval <= TimeSpan.Zero)
            throw new InvalidOperationException("Backup.DefaultBackupInterval must be positive");

        // Bound the failed backup retry interval.
        if (configuration.Backup.BackupFailureRetryInterval < TimeSpan.FromMinutes(1) ||
            configuration.Backup.BackupFailureRetryInterval > TimeSpan.FromHours(24))
            throw new InvalidOperationException(
                $"Backup.BackupFailureRetryInterval must be between 1 minute and 24 hours. " +
                $"Current value: {configuration.Backup.BackupFailureRetryInterval}.");

        if (configuration.Backup.InactivityTimeout < TimeSpan.FromSeconds(300))
            throw new InvalidOperationException(
                $"Backup.InactivityTimeout must be at least 300 seconds (5 minutes) to allow iOS preparation phase to complete. " +
                $"Current value: {configuration.Backup.InactivityTimeout.TotalSeconds:F0}s. Recommended: 600s (10 minutes).");

        // Both bounds are inclusive, so 10 and 300 are accepted.
        if (configuration.Backup.ReconnectWindowSeconds < 10 || configuration.Backup.ReconnectWindowSeconds > 300)
            throw new InvalidOperationException(
                $"Backup.ReconnectWindowSeconds must be between 10 and 300. Current value: {configuration.Backup.ReconnectWindowSeconds}.");

        // This runs only after InactivityTimeout has passed its 300-second minimum. It is the
        // upper limit for UsbInactivityTimeoutSec.
        var loose = configuration.Backup.InactivityTimeout.TotalSeconds;

        // Rate-based diff-stall thresholds (UsbPreparing / UsbInTransfer). The hard caps
        // are intentionally set above their stall thresholds so a normally-progressing
        // transfer is never tripped early.
        if (configuration.Backup.UsbPreparingStallThresholdSec < 180 || configuration.Backup.UsbPreparingStallThresholdSec > 1800)
            throw new InvalidOperationException(
                $"Backup.UsbPreparingStallThresholdSec must be between 180s " +
                $"and 1800s. " +
                $"Current value: {configuration.Backup.UsbPreparingStallThresholdSec}.");

        if (configuration.Backup.UsbVersionExchangeBoundSec <= 0)
            throw new InvalidOperationException(
                $"Backup.UsbVersionExchangeBoundSec must be greater than 0. " +
                $"Current value: {configuration.Backup.UsbVersionExchangeBoundSec}.");

        if (configuration.Backup.UsbPreparingHardCapSec < 900 || configuration.Backup.UsbPreparingHardCapSec > 3600)
            throw new InvalidOperationException(
                $"Backup.UsbPreparingHardCapSec must be between 900s " +
                $"and 3600s (#2197 P0-B: a cap below 15 minutes could " +
                $"tear down a healthy device mid-diff). " +
                $"Current value: {configuration.Backup.UsbPreparingHardCapSec}.");

        // This cross-field check comes after both range checks, so each value is already within
        // its own range when compared.
        if (configuration.Backup.UsbPreparingHardCapSec < configuration.Backup.UsbPreparingStallThresholdSec)
            throw new InvalidOperationException(
                $"Backup.UsbPreparingHardCapSec ({configuration.Backup.UsbPreparingHardCapSec}s) must be at least " +
                $"Backup.UsbPreparingStallThresholdSec ({configuration.Backup.UsbPreparingStallThresholdSec}s); the " +
                $"total-continuous-silence cap cannot be tighter than a single Preparing probe interval.");

        if (configuration.Backup.UsbInTransferHardCapSec < 120 || configuration.Backup.UsbInTransferHardCapSec > 1200)
            throw new InvalidOperationException(
                $"Backup.UsbInTransferHardCapSec must be between 120s " +
                $"and 1200s (#2200 P0: a cap below 2 minutes could " +
                $"tear down a healthy device mid-commit). " +
                $"Current value: {configuration.Backup.UsbInTransferHardCapSec}.");

        // The silence bound's own positivity check comes later. For this comparison only its
        // relation to the hard cap matters.
        if (configuration.Backup.UsbInTransferHardCapSec < configuration.Backup.UsbInterMessageSilenceBoundSec)
            throw new InvalidOperationException(
                $"Backup.UsbInTransferHardCapSec ({configuration.Backup.UsbInTransferHardCapSec}s) must be at least " +
                $"Backup.UsbInterMessageSilenceBoundSec ({configuration.Backup.UsbInterMessageSilenceBoundSec}s); the " +
                $"total-continuous in-transfer silence cap cannot be tighter than a single in-transfer probe interval.");

        // The bound is strict. With the default InactivityTimeout of 10 minutes (600 s), valid
        // values are above 0 and below 600, so 600 itself fails.
        if (configuration.Backup.UsbInactivityTimeoutSec <= 0 || configuration.Backup.UsbInactivityTimeoutSec >= loose)
            throw new InvalidOperationException(
                $"Backup.UsbInactivityTimeoutSec must be greater than 0 and less than the loose " +
                $"InactivityTimeout ({loose:F0}s). Current value: {configuration.Backup.UsbInactivityTimeoutSec}.");

        if (configuration.Backup.UsbInterMessageSilenceBoundSec <= 0)
            throw new InvalidOperationException(
                $"Backup.UsbInterMessageSilenceBoundSec must be greater than 0. " +
                $"Current value: {configuration.Backup.UsbInterMessageSilenceBoundSec}.");

        if (configuration.Backup.SslHandshakeWatchdogSec <= 0)
            throw new InvalidOperationException(
                $"Backup.SslHandshakeWatchdogSec must be greater than 0. " +
                $"Current value: {configuration.Backup.SslHandshakeWatchdogSec}.");

        if (configuration.Backup.PasscodeGraceWindowSec < 0)
            throw new InvalidOperationException(
                $"Backup.PasscodeGraceWindowSec cannot be negative. " +
                $"Current value: {configuration.Backup.PasscodeGraceWindowSec}.");

        if (configuration.Backup.UsbWriteBoundSec < 0)
            throw new InvalidOperationException(
                $"Backup.UsbWriteBoundSec cannot be negative (0 disables the write bound). " +
                $"Current value: {configuration.Backup.UsbWriteBoundSec}.");

        if (configuration.Backup.PasscodeWaitMaxSec < 0)
            throw new InvalidOperationException(
                $"Backup.PasscodeWaitMaxSec cannot be negative (0 disables the deadline). " +
                $"Current value: {configuration.Backup.PasscodeWaitMaxSec}.");

        if (configuration.Backup.KeepSetBrowseTimeoutSec < 0)
            throw new InvalidOperationException(
                $"Backup.KeepSetBrowseTimeoutSec cannot be negative (0 disables the Wi-Fi Browse bound). " +
                $"Current value: {configuration.Backup.KeepSetBrowseTimeoutSec}.");

        if (configuration.Backup.ReconnectResumeBudget < 1)
            throw new InvalidOperationException(
                $"Backup.ReconnectResumeBudget must be at least 1. " +
                $"Current value: {configuration.Backup.ReconnectResumeBudget}.");

        // Together with the previous check, this gives 1 ≤ ReconnectResumeBudget ≤
        // ReconnectResumeHardCap.
        if (configuration.Backup.ReconnectResumeHardCap < configuration.Backup.ReconnectResumeBudget)
            throw new InvalidOperationException(
                $"Backup.ReconnectResumeHardCap must be at least Backup.ReconnectResumeBudget " +
                $"({configuration.Backup.ReconnectResumeBudget}). " +
                $"Current value: {configuration.Backup.ReconnectResumeHardCap}.");

        if (configuration.Ipc.ClientTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException("Ipc.ClientTimeout must be positive");

        if (configuration.Ipc.CommandTimeout <= TimeSpan.Zero)
            throw new InvalidOperationException("Ipc.CommandTimeout must be positive");

        if (configuration.Ipc.KeepAliveInterval <= TimeSpan.Zero)
            throw new InvalidOperationException("Ipc.KeepAliveInterval must be positive");

        if (configuration.Ipc.StatusBroadcastThrottleInterval < TimeSpan.Zero)
            throw new InvalidOperationException("Ipc.StatusBroadcastThrottleInterval cannot be negative");

        if (configuration.Ipc.ConnectionRetryDelay < TimeSpan.Zero)
            throw new InvalidOperationException("Ipc.ConnectionRetryDelay cannot be negative");

        // A null array is rejected here rather than causing a NullReferenceException later, in
        // code that uses the delays.
        if (configuration.Ipc.ReconnectionDelaysMs == null || configuration.Ipc.ReconnectionDelaysMs.Length == 0)
            throw new InvalidOperationException("Ipc.ReconnectionDelaysMs cannot be empty");

        LogDebug("Configuration validation passed");
    }

    /// <summary>
    /// Applies the canonical configuration normalization and reports each
    /// migrated value. The rules themselves live on
    /// <see cref="BackupConfiguration.Normalize(ServiceConfiguration)"/>.
    /// </summary>
    /// <returns>True if any value was migrated, so the caller persists the corrected file.</returns>
    private bool NormalizeConfiguration(ServiceConfiguration configuration)
    {
        // Normalize may change the configuration; each change it reports is logged once as a
        // migration.
        var adjustments = BackupConfiguration.Normalize(configuration);
        foreach (var adjustment in adjustments)
        {
            LogWarning("Migrated stale configuration value: {Adjustment}", adjustment);
        }
        // A non-zero count tells the load path to persist the corrected file.
        return adjustments.Count > 0;
    }

    /// <summary>
    /// Handles configuration file changes detected by the file system watcher.
    /// Reloads configuration on a background thread to avoid blocking the main service.
    /// </summary>
    private async void OnConfigFileChanged(object? sender, FileSystemEventArgs e)
    {
        // This is an async void event handler, so every exception must be caught inside it. An
        // escaped exception could not be observed by any caller.
        if (_disposed)
            return;

        // Cancel any pending debounce operation
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;

        try
        {
            // Use configuration value for debounce delay (allows runtime configuration changes)
            var debounceDelay = _currentConfiguration?.ConfigurationFileDebounceDelay ?? TimeSpan.FromMilliseconds(500);
            await Task.Delay(debounceDelay, token);
            // The debounce token is passed on, so a newer event also cancels a reload that is
            // still waiting for the lock.
            await ReloadConfigurationAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Debounce was cancelled, ignore
        }
        catch (Exception ex)
        {
            LogException(ex, "Error during configuration hot-reload");
        }
    }

    /// <summary>
    /// Reloads configuration from file and raises ConfigurationChanged event.
    /// </summary>
    private async Task ReloadConfigurationAsync(CancellationToken cancellationToken)
    {
        await _configLock.WaitAsync(cancellationToken);
        try
        {
            var newConfig = await LoadConfigurationInternalAsync(cancellationToken);
            var oldConfig = _currentConfiguration;

            // Update the existing configuration IN-PLACE so every consumer holding
            // a reference sees the new values without a service restart.
            if (oldConfig != null) CopyConfigurationInPlace(newConfig, oldConfig);
            else _currentConfiguration = newConfig;

            LogInfo("Configuration hot-reloaded successfully");

            // Fire configuration changed event
            ConfigurationChanged?.Invoke(this, _currentConfiguration);
        }
        finally
        {
            _configLock.Release();
        }
    }

    /// <summary>
    /// Section-wise property copy: recurses into the nested configuration
    /// sections (Backup/Ipc/Logging/...) and copies the leaf scalars/collections
    /// (which includes TimeSpan) in place. Configuration sections are owned by us.
    /// </summary>
    private static void CopyConfigurationInPlace(ServiceConfiguration source, ServiceConfiguration target)
        => CopySectionInPlace(source, target);

    private static void CopySectionInPlace(object source, object target)
    {
        var type = target.GetType();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Read-only and write-only properties are skipped. Values reachable only through them
            // are not refreshed.
            if (!property.CanRead || !property.CanWrite) continue;

            var sourceValue = property.GetValue(source);
            // A null source section falls to the else branch, which sets the target property to
            // null.
            if (IsSection(property.PropertyType) && sourceValue != null)
            {
                var targetValue = property.GetValue(target);
                if (targetValue == null)
                {
                    // This creates the missing target section through its parameterless
                    // constructor and fails if the type has none.
                    targetValue = Activator.CreateInstance(property.PropertyType)!;
                    property.SetValue(target, targetValue);
                }
                CopySectionInPlace(sourceValue, targetValue);
            }
            else
            {
                // Arrays, strings and non-section classes are assigned by reference. The target
                // then shares those objects with the discarded source.
                property.SetValue(target, sourceValue);
            }
        }
    }

    /// <summary>
    /// True for a nested configuration section (a reference-type class defined in
    /// the same namespace as <see cref="ServiceConfiguration"/>) as opposed to a
    /// string or a leaf value/collection.
    /// </summary>
    private static bool IsSection(Type type)
        => type.IsClass && type != typeof(string) && !type.IsArray
           && type.Namespace == typeof(ServiceConfiguration).Namespace;

    /// <summary>
    /// Applies path resolution and canonicalizes resolved absolute paths back into
    /// <paramref name="storage"/>. Returns true when any property changed and the config
    /// should be re-persisted.
    /// </summary>
    private static bool ResolveAndCanonicalizeStoragePaths(StorageConfiguration storage)
    {
        return StorageSurfaceScope.Apply(
            storage,
            StorageSurfaceScope.ResolveMachineRoot(storage),
            EnvironmentalTruth.CurrentWorkspace);
    }

    /// <summary>
    /// Writes <paramref name="configuration"/> to disk with Storage routing-with-reset:
    /// if <c>WeltaVio_STORAGE_ROOT</c> is non-blank the durable value is written with all
    /// override-derived paths excluded (the effective path stays in memory only,
    /// resolving to the override);
    /// otherwise workspace-derived paths are stripped. When the stripped
    /// <c>Storage.Default</c> is null it is preserved from the current stored file.
    /// </summary>
    private async Task WriteExcludingStorageOverrideAsync(
        ServiceConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace-only value is treated the same as an unset variable.
        var overrideRoot = EnvironmentalTruth.Get("WeltaVio_STORAGE_ROOT");

        // Routing-with-reset: a non-blank WeltaVio_STORAGE_ROOT override means the
        // effective root is process-lifetime only, so it must NOT be persisted into
        // the durable file. We strip every path derived from that override.
        var stripped = string.IsNullOrWhiteSpace(overrideRoot)
            ? StorageRootOverride.WithoutWorkspaceDerivedPaths(configuration.Storage)
            : StorageRootOverride.WithoutOverriddenPaths(configuration.Storage, overrideRoot);

        // With no Default left after stripping, preserve the on-disk root instead,
        // read fresh from the file rather than `_currentConfiguration`, which already
        // reflects the overridden in-memory root.
        stripped.Default ??= await ReadStoredDefaultAsync(cancellationToken).ConfigureAwait(false);

        // Only the copy passed to the store carries the stripped Storage. The in-memory
        // configuration keeps its effective paths.
        await _store.WriteAsync(configuration.WithStorage(stripped), cancellationToken);
    }

    /// <summary>
    /// Reads <c>Storage.Default</c> from the current on-disk configuration file, or
    /// null when the file is unreadable/absent. Used to preserve the previously
    /// persisted root across an override-excluded write.
    /// </summary>
    private async Task<string?> ReadStoredDefaultAsync(CancellationToken cancellationToken)
    {
        try
        {
            var stored = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
            return stored?.Storage.Default;
        }
        catch (Exception ex)
        {
            LogWarning("Could not re-read Storage.Default before write: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Migrates a legacy Storage section into canonical Default form.
    ///
    /// Two migration paths, both feeding the existing
    /// <see cref="WriteExcludingStorageOverrideAsync"/> persistence path:
    /// 1. Direct absent-Default: leave Default null and per-subdir overrides
    ///    exactly as-is.
    /// 2. Inferred-Default: if every present subdir shares a common parent
    ///    directory AND matches its canonical name, populate Default with that
    ///    parent and strip the matching per-subdir overrides. Equivalent in
    ///    effective routing, but the on-disk file is now canonical.
    /// Returns true when the in-memory configuration was modified so the caller
    /// can re-persist; false when the file was already canonical.
    /// </summary>
    private static bool CanonicalizeStorageForFile(StorageConfiguration storage)
    {
        var modified = false;

        // Inference is tried only when no Default is set. An explicit Default is never replaced.
        if (string.IsNullOrWhiteSpace(storage.Default))
        {
            var inferred = TryInferDefault(storage);
            if (inferred != null)
            {
                storage.Default = inferred;
                modified = true;
            }
        }

        // With no Default, per-folder paths cannot be compared to a root, so they are left as they
        // are.
        if (string.IsNullOrWhiteSpace(storage.Default))
            return modified;

        var defaultRoot = storage.Default!;
        // A subfolder path equal to Default plus its canonical name is redundant and is removed.
        // The comparison ignores case and trailing separators, so Default "C:\Data" removes
        // Backups "c:\data\Backups\" but keeps "C:\Data\Backup".
        if (PathMatchesRootSubdir(storage.Backups, defaultRoot, "Backups")) { storage.Backups = null; modified = true; }
        if (PathMatchesRootSubdir(storage.Databases, defaultRoot, "Databases")) { storage.Databases = null; modified = true; }
        if (PathMatchesRootSubdir(storage.Reports, defaultRoot, "Reports")) { storage.Reports = null; modified = true; }
        if (PathMatchesRootSubdir(storage.Logs, defaultRoot, "Logs")) { storage.Logs = null; modified = true; }
        if (PathMatchesRootSubdir(storage.Attachments, defaultRoot, "Attachments")) { storage.Attachments = null; modified = true; }
        if (PathMatchesRootSubdir(storage.Thumbnails, defaultRoot, "Thumbnails")) { storage.Thumbnails = null; modified = true; }

        return modified;
    }

    private static bool PathMatchesRootSubdir(string? path, string root, string subdir)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var expected = Path.Combine(root, subdir);
        // Matching ignores case, so on a case-sensitive file system two folders differing only in
        // case count as equal.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(path),
            Path.TrimEndingDirectorySeparator(expected),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Infers a canonical Default from per-subdir overrides when every present
    /// subdir shares the same parent directory and matches its canonical name.
    /// Returns null for any heterogeneous configuration (subdirs in different
    /// roots, custom subdir names, or no subdirs at all) so explicit per-folder
    /// routing is preserved untouched.
    /// </summary>
    private static string? TryInferDefault(StorageConfiguration storage)
    {
        var entries = new (string? Path, string Expected)[]
        {
            (storage.Backups, "Backups"),
            (storage.Databases, "Databases"),
            (storage.Reports, "Reports"),
            (storage.Logs, "Logs"),
            (storage.Attachments, "Attachments"),
            (storage.Thumbnails, "Thumbnails")
        };

        string? commonParent = null;
        var sawAny = false;

        foreach (var (path, expected) in entries)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Trailing separators are trimmed first. Otherwise "C:\Data\Backups\" would give
            // "Backups" itself as its parent and an empty leaf.
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
            var leaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            // A path with no parent, or whose last folder is not the expected name, means the
            // routing is custom, and the whole inference is abandoned.
            if (string.IsNullOrEmpty(parent)
                || !string.Equals(leaf, expected, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (commonParent == null)
            {
                commonParent = parent;
                sawAny = true;
            }
            else if (!string.Equals(
                Path.TrimEndingDirectorySeparator(commonParent),
                Path.TrimEndingDirectorySeparator(parent),
                StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // If every path was blank, nothing is inferred and Default stays unset.
        return sawAny ? commonParent : null;
    }

    /// <summary>
    /// Disposes the configuration manager and releases resources.
    /// </summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Watcher events that arrive after disposal return
        // early through the _disposed check.
        if (_disposed)
            return;

        _disposed = true;
        
        // Cancelling first stops a pending debounce before its token source is disposed.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        
        if (_fileWatcher != null)
        {
            _fileWatcher.Changed -= OnConfigFileChanged;
            _fileWatcher.Created -= OnConfigFileChanged;
            _fileWatcher.Renamed -= OnConfigFileChanged;
            _fileWatcher.Dispose();
        }

        // After disposal the semaphore is unusable, so later Get or Update calls throw
        // ObjectDisposedException.
        _configLock.Dispose();
    }
}
