using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Core.Services;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Devices;

/// <summary>
/// One-shot startup back-fill that restores the real device name for every paired device that fell
/// through to the "Device" model fallback: the registry and the durable record store could
/// be stamped with the fallback on first contact, and nothing re-stamped them on later syncs.
///
/// For each known device without a persisted real name in both stores, this reads the backup's
/// <c>Info.plist</c> from the device's backup folder — no device connection required — and writes any
/// identity it finds back through <see cref="IDeviceIdentityWriter"/>. Devices that already have a real
/// name, or have no readable Info.plist, are skipped untouched. Idempotent: a no-op once every known device
/// has a real name. Synchronous and file-system only, so it completes before the host serves.
/// </summary>
public sealed class DeviceIdentityBackfillService : IHostedService
{
    private readonly IDevicePathResolver _pathResolver;
    private readonly IDeviceRegistry _registry;
    private readonly IDeviceRecordStore _recordStore;
    private readonly IBackupInfoPlistReader _plistReader;
    private readonly IDeviceIdentityWriter _identityWriter;
    private readonly ILogger<DeviceIdentityBackfillService> _log;

    public DeviceIdentityBackfillService(
        IDevicePathResolver pathResolver,
        IDeviceRegistry registry,
        IDeviceRecordStore recordStore,
        IBackupInfoPlistReader plistReader,
        IDeviceIdentityWriter identityWriter,
        ILogger<DeviceIdentityBackfillService> log)
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _plistReader = plistReader ?? throw new ArgumentNullException(nameof(plistReader));
        _identityWriter = identityWriter ?? throw new ArgumentNullException(nameof(identityWriter));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Runs synchronously inside StartAsync, so startup waits until every backup folder has
            // been checked.
            int backfilled = Backfill();
            if (backfilled > 0)
            {
                _log.LogInformation("Device identity backfill: restored names for {Count} device(s) from backup Info.plist", backfilled);
            }
        }
        catch (Exception ex)
        {
            // Best-effort: a failure must never block host startup.
            _log.LogWarning(ex, "Device identity backfill failed; continuing startup");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Back-fills up to one pass; returns how many devices received a corrected identity.</summary>
    private int Backfill()
    {
        string root = _pathResolver.GetBackupRootPath();
        if (!Directory.Exists(root))
        {
            return 0;
        }

        int backfilled = 0;
        // The backup folder name is used directly as the UDID; folders that are not device folders
        // are skipped.
        foreach (string deviceDir in Directory.EnumerateDirectories(root))
        {
            string udid = Path.GetFileName(deviceDir);
            if (!DeviceStorageFolders.IsDeviceFolderName(udid))
            {
                continue;
            }

            if (TryBackfillDevice(udid, deviceDir))
            {
                backfilled++;
            }
        }
        return backfilled;
    }

    /// <summary>
    /// Back-fills a single device. Returns <c>true</c> only when a missing/poisoned identity was corrected.
    /// </summary>
    private bool TryBackfillDevice(string udid, string backupDir)
    {
        try
        {
            // A device is skipped only if both the registry and the record store hold a real name;
            // either one missing sends it to the writer.
            if (AlreadyHasPersistableName(udid))
            {
                return false; // real name already persisted — nothing to fix
            }

            BackupDeviceIdentity? identity = _plistReader.TryRead(backupDir);
            if (identity is null)
            {
                return false; // no readable Info.plist — do NOT overwrite (read-only, no-op)
            }

            // The writer may return false when every value read is a placeholder, so such a device
            // is not counted.
            bool stamped = _identityWriter.StampIdentity(udid, identity.DeviceName, identity.ProductType, identity.ProductVersion);
            if (stamped)
            {
                _log.LogDebug("Backfilled identity for {DeviceUdid} from backup Info.plist", udid);
            }
            return stamped;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Device identity backfill skipped for {DeviceUdid} ({Error})", udid, ex.GetType().Name);
            return false;
        }
    }

    private bool AlreadyHasPersistableName(string udid)
    {
        DeviceRegistration? registration = _registry.GetDevice(udid);
        // A missing registration counts as having no name, so a device with a backup folder but no
        // registry row still gets back-filled.
        bool registryHasName = registration is not null && !DeviceDisplayName.IsPersistableIdentitySentinel(registration.DeviceName);

        DeviceRecord? record = _recordStore.TryGet(udid);
        bool recordHasName = record is not null && !DeviceDisplayName.IsPersistableIdentitySentinel(record.DeviceName);

        return registryHasName && recordHasName;
    }
}
