/*
 * Looks up a static SemaphoreSlim inside Netimobiledevice's NotificationProxyService by reflection
 * and releases it when its count is zero. The field and its value are read once, in static
 * initializers. If the field is missing or not a SemaphoreSlim, RecoverIfStuck does nothing.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Interfaces;
using Netimobiledevice.NotificationProxy;
using System.Reflection;

namespace WeltaVio.Service.Components;

public sealed class NpsSemaphoreGuard : INpsSemaphoreGuard
{
    // Reflection cache for the NotificationProxyService NPS gate guard.
    private static readonly FieldInfo? NpsSemaphoreField =
        typeof(NotificationProxyService).GetField(
            "serviceLockSemaphoreSlim",
            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly SemaphoreSlim? NpsSemaphore = NpsSemaphoreField?.GetValue(null) as SemaphoreSlim;

    private readonly LoggingHelper _log;

    public NpsSemaphoreGuard(ILogger<NpsSemaphoreGuard> logger)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        _log = new LoggingHelper(logger, "NpsSemaphore");
    }

    public void RecoverIfStuck(Device device)
    {
        try
        {
            // A zero count counts as stuck; one Release raises it to one. Any exception is logged,
            // not thrown.
            if (NpsSemaphore is not null && NpsSemaphore.CurrentCount == 0)
            {
                NpsSemaphore.Release();
                _log.LogWarning(device, "Netimobiledevice NPS semaphore was stuck — released to allow next backup session");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(device, "Could not recover NPS semaphore: {Error}", ex.Message);
        }
    }
}
