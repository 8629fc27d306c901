using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Concrete <see cref="IDeviceIdentityWriter"/>. Stamps a device's identity into both the registry and
/// the durable record store, so the identity backfill stamps devices like a first-contact sync, with
/// known values winning and missing values never clobbering existing ones, and best-effort failure handling.
/// </summary>
public sealed class DeviceIdentityWriter : IDeviceIdentityWriter
{
    private readonly IDeviceRegistry _registry;
    private readonly IDeviceRecordStore _recordStore;
    private readonly ILogger<DeviceIdentityWriter> _log;

    public DeviceIdentityWriter(
        IDeviceRegistry registry,
        IDeviceRecordStore recordStore,
        ILogger<DeviceIdentityWriter> log)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool StampIdentity(string udid, string? deviceName, string? deviceModel, string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            return false;
        }

        // Strip the UI "Device" fallback so it can neither replace a real name nor seed the record.
        string? name = DeviceDisplayName.NormalizeIdentityForPersistence(deviceName);
        string? model = DeviceDisplayName.NormalizeIdentityForPersistence(deviceModel);
        string? version = DeviceDisplayName.NormalizeIdentityForPersistence(productVersion);

        if (name is null && model is null && version is null)
        {
            return false; // nothing trustworthy to stamp — leave the existing row untouched
        }

        // The two stores are written independently; a failure in one is logged and does not stop
        // the other, and the call still returns true.
        StampRegistry(udid, name, model, version);
        StampRecordStore(udid, name, model, version);
        return true;
    }

    private void StampRegistry(string udid, string? name, string? model, string? version)
    {
        try
        {
            _registry.UpdateDeviceIdentity(udid, name, model, version);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "device-identity: failed to persist registry identity for {DeviceUdid}", udid);
        }
    }

    private void StampRecordStore(string udid, string? name, string? model, string? version)
    {
        try
        {
            // Fold the new identity into the existing/seed record and persist once.
            DeviceRecord current = _recordStore.TryGet(udid) ?? new DeviceRecord { Udid = udid };
            DeviceRecord stamped = current with
            {
                // Identity fields only override when known; a missing fallback never downgrades a real name.
                DeviceName = name ?? current.DeviceName,
                DeviceModel = model ?? current.DeviceModel,
                ProductVersion = version ?? current.ProductVersion,
            };
            // Record equality compares every field, so an unchanged identity causes no write.
            if (stamped == current)
            {
                return; // idempotent — identity already stamped; skip the write entirely
            }
            _recordStore.Upsert(stamped);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "device-identity: failed to persist record-store identity for {DeviceUdid}", udid);
        }
    }
}
