/*
 * Event reporting whether the service runs, when it started, and counts of connected devices and
 * active backups.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class ServiceStatusEvent : EventBase
{
    public bool IsRunning { get; set; }
    public DateTime StartedAt { get; set; }
    public int ConnectedDevicesCount { get; set; }
    public int ActiveBackupsCount { get; set; }
}
