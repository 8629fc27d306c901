using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class BackupSlowResponseWarningEvent : EventBase
{
    /// <summary>
    /// Time elapsed since last server activity (progress update or event)
    /// </summary>
    public double InactivitySeconds { get; set; }

    /// <summary>
    /// The inactivity threshold that was exceeded (typically AdbTimeouts.SlowGracePeriodSeconds)
    /// </summary>
    public double ThresholdSeconds { get; set; }

    /// <summary>
    /// Total elapsed time since task started
    /// </summary>
    public double ElapsedSeconds { get; set; }
}
