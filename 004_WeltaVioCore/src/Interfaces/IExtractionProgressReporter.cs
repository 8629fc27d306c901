using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IExtractionProgressReporter
{

    /// <summary>
    /// Counts are longs, so item totals above int range are allowed.
    /// </summary>
    Task ReportProgressAsync(Device device,
        DeviceState state,
        long itemsProcessed,
        long totalItems,
        string? currentItem = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that also names the sub-phase within the extraction state.
    /// </summary>
    Task ReportProgressAsync(Device device,
        DeviceState state,
        ExtractionSubPhase subPhase,
        long itemsProcessed,
        long totalItems,
        string? currentItem = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the percent of the device's latest progress snapshot to an aggregate within the named
    /// sub-phase, between two reports.
    /// </summary>
    void UpdateSnapshotAggregate(string deviceUdid, DeviceState state, double aggregatePercent, string? subPhase = null);

    /// <summary>
    /// Resets per-device tracking state. Called when a device's extraction is (re)started.
    /// </summary>
    void ResetForDevice(Device device);
}
