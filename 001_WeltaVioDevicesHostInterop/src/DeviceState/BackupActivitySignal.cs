using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The set of devices with a backup in flight: the backup module marks start and end, and the
/// device-state side reads it so a device busy backing up is held rather than re-probed.
/// </summary>
internal sealed class BackupActivitySignal : IBackupActivitySignal
{
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    public void NotifyBackupStarted(string udid)
    {
        lock (_inFlight)
            _inFlight.Add(udid);
    }

    public void NotifyBackupEnded(string udid)
    {
        lock (_inFlight)
            _inFlight.Remove(udid);
    }

    public bool IsBackupInFlight(string udid)
    {
        lock (_inFlight)
            return _inFlight.Contains(udid);
    }
}
