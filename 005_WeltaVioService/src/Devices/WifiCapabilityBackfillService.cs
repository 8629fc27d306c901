using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Service.Devices;

/// <summary>
/// One-shot startup back-fill of the durable Wi-Fi capability bit: a device whose backup
/// history already holds a successful Wi-Fi backup has proven it serves the Wi-Fi version
/// exchange, so its record is marked capable even when that backup ran before the bit was kept.
/// Idempotent and best-effort; a failure never blocks startup.
/// </summary>
public sealed class WifiCapabilityBackfillService : IHostedService
{
    private readonly IDeviceRecordStore _recordStore;
    private readonly IBackupHistoryManager _historyManager;
    private readonly ILogger<WifiCapabilityBackfillService> _log;

    public WifiCapabilityBackfillService(
        IDeviceRecordStore recordStore,
        IBackupHistoryManager historyManager,
        ILogger<WifiCapabilityBackfillService> log)
    {
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            int marked = 0;
            foreach (var record in _recordStore.GetAll().Where(r => !r.WifiVersionExchangeCapable))
            {
                var history = _historyManager.GetHistory(Device.FromUdid(record.Udid));
                if (history.Any(entry => entry.Success && entry.Medium == DeviceTransport.WiFi))
                {
                    // Silent: a back-fill is not a change the roster needs to re-broadcast.
                    _recordStore.UpsertSilent(record with { WifiVersionExchangeCapable = true });
                    marked++;
                }
            }
            if (marked > 0)
            {
                _log.LogInformation("Wi-Fi capability backfill: marked {Count} device(s) capable from backup history", marked);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Wi-Fi capability backfill failed; continuing startup");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
