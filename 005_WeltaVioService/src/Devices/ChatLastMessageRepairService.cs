using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Services;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Background repair service. For each known device database, runs
/// <see cref="IChatLastMessageRepair"/> to restore stuck <c>chat.LastMessageDate</c> rows from the
/// already-indexed message history.
///
/// Runs as a hosted service so a corrupt legacy row or a failure in one device's database never
/// blocks service startup.
/// </summary>
public sealed class ChatLastMessageRepairService : IHostedService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IDevicePathResolver _pathResolver;
    private readonly ILogger<ChatLastMessageRepairService> _log;
    private Task? _repairTask;
    private readonly CancellationTokenSource _shutdown = new();

    public ChatLastMessageRepairService(
        IServiceScopeFactory scopeFactory,
        IDevicePathResolver pathResolver,
        ILogger<ChatLastMessageRepairService> log)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    internal Task? RepairTask => _repairTask;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // One fire-and-forget task for the whole pass. Coupling it to StartAsync's
        // CancellationToken would let a host with a short startup-cancellation window abort a
        // long-running backfill mid-flight the moment that window elapses.
        CancellationToken token = _shutdown.Token;
        // The repair runs on the thread pool so StartAsync returns at once and startup does not
        // wait for it.
        _repairTask = Task.Run(() => RunRepairAsync(token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The guard covers StopAsync running after Dispose has already released the token source.
        try { await _shutdown.CancelAsync(); } catch (ObjectDisposedException) { }

        Task? repairTask = _repairTask;
        if (repairTask is null)
        {
            return;
        }

        try
        {
            // Waits only as long as the host's stop token allows; the repair keeps running in the
            // background if that wait is cut short.
            await repairTask.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Host gave up waiting; the CTS cancel above already signalled the loops to stop.
        }
    }

    public void Dispose()
    {
        try { _shutdown.Cancel(); } catch (ObjectDisposedException) { }
        _shutdown.Dispose();
    }

    private async Task RunRepairAsync(CancellationToken cancellationToken)
    {
        try
        {
            int repaired = await RepairAllDevicesAsync(cancellationToken);
            if (repaired > 0)
            {
                _log.LogInformation(
                    "#2548 chat last-message repair: restored LastMessageDate for {Count} chat(s) across all devices",
                    repaired);
            }
        }
        catch (OperationCanceledException)
        {
            _log.LogDebug("#2548 chat last-message repair cancelled by shutdown");
        }
        catch (ObjectDisposedException)
        {
            // StopAsync's CTS cancel can tear down a repair's database/scope resources before the
            // pass reaches a clean cancellation check. Treat it as the same expected shutdown signal.
            _log.LogDebug("#2548 chat last-message repair torn down by host disposal");
        }
        catch (Exception ex)
        {
            // A failure here (one device's db, no such schema, transient I/O) must never crash host
            // startup — that is the whole reason this runs as a hosted service.
            _log.LogWarning(ex, "#2548 chat last-message repair failed; continuing startup");
        }
    }

    private async Task<int> RepairAllDevicesAsync(CancellationToken cancellationToken)
    {
        string root = _pathResolver.GetDatabaseRootPath();
        if (!Directory.Exists(root))
        {
            return 0;
        }

        int repairedTotal = 0;
        foreach (string deviceDir in Directory.EnumerateDirectories(root))
        {
            // Cancellation is checked between devices, so shutdown stops the pass before the next
            // database is opened.
            cancellationToken.ThrowIfCancellationRequested();
            string folderName = Path.GetFileName(deviceDir);
            if (!DeviceStorageFolders.IsDeviceFolderName(folderName))
            {
                continue;
            }

            // Per-device failure is absorbed inside TryRepairDeviceAsync so one corrupt device
            // database cannot prevent the remaining devices from being repaired.
            repairedTotal += await TryRepairDeviceAsync(folderName, cancellationToken);
        }
        return repairedTotal;
    }

    private async Task<int> TryRepairDeviceAsync(string udid, CancellationToken cancellationToken)
    {
        try
        {
            string dbPath = _pathResolver.GetDatabasePath(udid);
            if (!File.Exists(dbPath))
            {
                return 0;
            }

            // A new scope per device keeps scoped services, including the device context, from
            // carrying state between devices.
            await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();

            IDeviceContextAccessor accessor = scope.ServiceProvider.GetRequiredService<IDeviceContextAccessor>();
            // The repair resolves its database through the scoped device context, so it must be
            // set before IChatLastMessageRepair is resolved; the name and model only label this
            // background context.
            accessor.Current = new DeviceContext
            {
                Device = new WeltaVio.Devices.Contracts.Models.Device
                {
                    Udid = udid,
                    DatabasePath = dbPath,
                    DeviceName = "Background",
                    DeviceModel = "ChatLastMessageRepair",
                    ProductVersion = "Unknown"
                },
                Options = null
            };

            IChatLastMessageRepair repair = scope.ServiceProvider.GetRequiredService<IChatLastMessageRepair>();
            return await repair.RepairAsync(udid, cancellationToken);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "#2548 repair skipped for {DeviceUdid} ({Error})", udid, ex.GetType().Name);
            return 0;
        }
    }
}
