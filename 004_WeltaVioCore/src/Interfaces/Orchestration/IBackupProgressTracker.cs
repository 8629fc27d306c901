/*
 * Per-device backup progress: report progress, decide from a percent whether to broadcast, read
 * the last value by UDID, and clear a device's state.
 */
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces.Orchestration;

public interface IBackupProgressTracker
{
    Task ReportProgressAsync(BackupProgress progress, CancellationToken cancellationToken);

    bool ShouldBroadcast(Device device, double percentComplete);

    void ClearDeviceState(Device device);

    double GetLastProgress(string deviceUdid);
}
